/*
 * Tests the tray menu built by IntegrationCenter.MenuManager. A static App in the
 * IntegrationCenter namespace supplies empty click handlers so the menu code can be used without
 * the WPF application. The test first sets the enabled state from a login status, then fills the
 * presence states with a current state, and finally sets an offline status.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using PBXCommunicator;
using Xunit;

namespace IntegrationCenter
{
    /// <summary>
    /// The tray menu's click targets; the tray program's App is a WPF application, which does not
    /// load here.
    /// </summary>
    static class App
    {
        /// <summary>
        /// Empty bodies; the menu only needs these methods to attach to its items.
        /// </summary>
        public static void OutgoingCall_Click(object sender, EventArgs e) { }
        public static void OutgoingSms_Click(object sender, EventArgs e) { }
        public static void OutgoingFax_Click(object sender, EventArgs e) { }
        public static void HistorySms_Click(object sender, EventArgs e) { }
        public static void HistoryFax_Click(object sender, EventArgs e) { }
        public static void Configuration_Click(object sender, EventArgs e) { }
        public static void About_Click(object sender, EventArgs e) { }
        public static void Quit_Click(object sender, EventArgs e) { }
    }
}

namespace Tests
{
    /// <summary>
    /// The tray menu (005's MenuManager) as App's UI timer drives it.
    /// </summary>
    public class TrayMenuTests
    {
        [Fact]
        public void PresenceSubmenuFollowsTheStateAndIsDisabledOffline()
        {
            var menu = new IntegrationCenter.MenuManager();
            string[] states = { "available", "away" };
            menu.CheckMenuEnabled(PBXCommunicatorStatus.LoggedIn);
            // The presence item's text becomes its label followed by a colon and the current
            // state, and it gets one subitem per state in the order given.
            menu.CheckUpdateStatesMenu(states, "away", null);
            MenuItem presence = menu.TrayMenu.MenuItems.Cast<MenuItem>().Single(i => i.Text.StartsWith(Resources.ResourceText.PresenceState));
            Assert.Equal(Resources.ResourceText.PresenceState + ": away", presence.Text);
            Assert.Equal(states, presence.MenuItems.Cast<MenuItem>().Select(i => i.Text));

            menu.CheckMenuEnabled(PBXCommunicatorStatus.Disconnected);
            // The presence item found earlier is itself disabled once the status is Disconnected.
            Assert.False(presence.Enabled);
        }
    }
}
