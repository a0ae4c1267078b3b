/*
 * Builds and keeps the tray context menu. The constructor creates it once from a static list of
 * item definitions, each turned into a WinForms MenuItem whose Tag holds marker words. Later calls
 * find items by substring tests on those Tags: CheckUpdateStatesMenu swaps the presence item for
 * one that lists the given states, and CheckMenuEnabled enables or disables tagged items from the
 * connection status and the phone-system settings. CurrentState remembers the last state shown, so
 * the presence item is rebuilt only when that state changes.
 */
using PBXCommunicator;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace IntegrationCenter
{
    public class MenuManager
    {
        /// <summary>
        /// Created once in the constructor. Later changes replace or toggle its items in place, so
        /// any holder of this reference sees them.
        /// </summary>
        public ContextMenu TrayMenu { get; private set; }

        /// <summary>
        /// These Tag fragments are matched with Contains, so a word anywhere in a Tag finds the
        /// item. "States Outgoing" matches both fragments.
        /// </summary>
        const string _StatesMenuItem = "States";
        const string _OutgoingMenuItem = "Outgoing";

        /// <summary>
        /// Holds the last state passed to CheckUpdateStatesMenu. It starts empty, so a first call
        /// with an empty state leaves the initial presence item, which has no submenu, in place.
        /// </summary>
        public string CurrentState { get; private set; }

        public MenuManager()
        {
            TrayMenu = CreateTrayMenu();
            CurrentState = string.Empty;
        }
        
        /// <summary>
        /// Rebuilds the presence item only when currentState differs from CurrentState, so a
        /// changed states list with the same current state is ignored. Example: with CurrentState
        /// "" and currentState "Away" and states {"Online","Away"}, the item tagged "States
        /// Outgoing" (index 4 in the initial menu) is removed. In its place goes an item captioned
        /// with the PresenceState text plus ": Away", which holds two subitems wired to
        /// statusChangeHandler.
        /// </summary>
        public void CheckUpdateStatesMenu(IEnumerable<string> states, string currentState, EventHandler statusChangeHandler)
        {
            if (currentState != CurrentState)
            {
                for (int i = 0; i < TrayMenu.MenuItems.Count; i++)
                {
                    if ((TrayMenu.MenuItems[i].Tag != null) &&
                        (TrayMenu.MenuItems[i].Tag.ToString().Contains(_StatesMenuItem)))
                    {
                        // Removing and then inserting at the same index i keeps the presence item
                        // between its two separators.
                        TrayMenu.MenuItems.RemoveAt(i);

                        string caption = Resources.ResourceText.PresenceState;
                        if (!string.IsNullOrEmpty(currentState))
                        {
                            caption = caption + ": " + currentState;
                        }
                        MenuItem newStateMenuItem = new MenuItem(
                            caption,
                            states.Select(s => new MenuItem(s, statusChangeHandler)).ToArray());
                        // The new item keeps "States Outgoing", so CheckMenuEnabled still matches it.
                        newStateMenuItem.Tag = _StatesMenuItem + " " + _OutgoingMenuItem;

                        TrayMenu.MenuItems.Add(i, newStateMenuItem);
                        // Only the first matching item is replaced, and the loop stops before it
                        // runs on over the list it just changed.
                        break;
                    }
                }

                // Recorded even when no tagged item was found, so the same state is not tried
                // again.
                CurrentState = currentState;
            }
        }

        /// <summary>
        /// Enables the outgoing items only while the status is LoggedIn, then narrows each to its
        /// own setting; items without a Tag are never touched.
        /// </summary>
        public void CheckMenuEnabled(PBXCommunicatorStatus status)
        {
            // Settings are read once per call and applied to every call, sms and fax item.
            Configuration.General settingsPhoneSystem = Configuration.General.Get();
            for (int i = 0; i < TrayMenu.MenuItems.Count; i++)
            {
                if (TrayMenu.MenuItems[i].Tag != null)
                {
                    if (TrayMenu.MenuItems[i].Tag.ToString().Contains(_OutgoingMenuItem))
                    {
                        TrayMenu.MenuItems[i].Enabled = (status == PBXCommunicatorStatus.LoggedIn);
                        if (TrayMenu.MenuItems[i].Enabled)
                        {
                            if (TrayMenu.MenuItems[i].Tag.ToString().Contains("call"))
                            {
                                TrayMenu.MenuItems[i].Enabled = settingsPhoneSystem.EnabledCall;
                            }
                            else if (TrayMenu.MenuItems[i].Tag.ToString().Contains("sms"))
                            {
                                TrayMenu.MenuItems[i].Enabled = settingsPhoneSystem.EnabledSms;
                            }
                            if (TrayMenu.MenuItems[i].Tag.ToString().Contains("fax"))
                            {
                                TrayMenu.MenuItems[i].Enabled = settingsPhoneSystem.EnabledFax;
                            }
                        }
                    }
                }
            }
        }

        class MenuItemDef
        {
            public string Name { get; set; }
            public EventHandler Handler { get; set; }
            public List<MenuItemDef> SubMenuItems { get; set; }

            public string Tag { get; set; }

            /// <summary>
            /// Builds a fresh MenuItem on each access and recurses into SubMenuItems for a submenu.
            /// A submenu item gets no click handler, and Tag is copied even when it is null.
            /// </summary>
            public MenuItem NewMenuItem
            {
                get 
                {
                    MenuItem result=null;
                    if (SubMenuItems != null)
                    {
                        result =  new MenuItem(Name,
                            SubMenuItems.Select(j => j.NewMenuItem).ToArray());
                    }
                    else
                    {
                        result = new MenuItem(Name, this.Handler);
                    }
                    result.Tag = this.Tag;
                    return result;
                }
            }
        }

        /// <summary>
        /// Captions and handlers are read once, when the type is first initialized. The order here
        /// is the on-screen order, and a Name of "-" gives a WinForms separator.
        /// </summary>
        static MenuItemDef[] _TrayMenuItems = new MenuItemDef[]{
            new MenuItemDef() {Name = Resources.ResourceText.OutgoingCall, Handler = App.OutgoingCall_Click, Tag = "Outgoing call"},
            new MenuItemDef() {Name = Resources.ResourceText.OutgoingSMS, Handler = App.OutgoingSms_Click, Tag = "Outgoing sms"},
            new MenuItemDef() {Name = Resources.ResourceText.OutgoingFax, Handler = App.OutgoingFax_Click, Tag = "Outgoing fax"},
            new MenuItemDef() {Name = "-"},
            new MenuItemDef() {Name = Resources.ResourceText.PresenceState, Handler = null, Tag = _StatesMenuItem + " " + _OutgoingMenuItem},
            new MenuItemDef() {Name = "-"},
            new MenuItemDef() {Name = Resources.ResourceText.SMSHistory, Handler = App.HistorySms_Click},
            new MenuItemDef() {Name = Resources.ResourceText.FaxHistory, Handler = App.HistoryFax_Click},
            new MenuItemDef() {Name = "-"},
            new MenuItemDef() {Name = Resources.ResourceText.Configuration, Handler = App.Configuration_Click},
            new MenuItemDef() {Name = Resources.ResourceText.About, Handler = App.About_Click},
            new MenuItemDef() {Name = Resources.ResourceText.Quit, Handler = App.Quit_Click},
        };

        static ContextMenu CreateTrayMenu()
        {
            ContextMenu contextMenu = new ContextMenu();
            contextMenu.MenuItems.AddRange(_TrayMenuItems.Select(i => i.NewMenuItem).ToArray());
            return contextMenu;
        }
    }
}
