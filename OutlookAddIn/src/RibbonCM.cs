/*
 * Serves the add-in's ribbon and context-menu UI to Office. The XML comes from an embedded
 * resource, and Office then calls the public callbacks by name. Label callbacks build text from
 * resource strings, the brand and the selected phone. Visibility callbacks show or hide items
 * according to whether the engine allows calls, SMS or fax. Action callbacks start the matching
 * outgoing call, SMS or fax. Contact menus are built at run time as XML, with one button per phone
 * whose tag carries the number.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Reflection;

namespace OutlookAddIn
{
    using Office = Microsoft.Office.Core;

    [System.Runtime.InteropServices.ComVisible(true)]
    public class RibbonCM : Office.IRibbonExtensibility
    {
        /// <summary>
        /// Kept from Ribbon_Load; it holds the Office ribbon object.
        /// </summary>
        private Office.IRibbonUI ribbon;
        private AddInEngine _Engine;

        public RibbonCM(AddInEngine engine)
        {
            _Engine = engine;
        }

        #region IRibbonExtensibility Members

        /// <summary>
        /// Returns the same resource for every ribbon ID Office asks about.
        /// </summary>
        public string GetCustomUI(string ribbonID)
        {
            return GetResourceText("OutlookAddIn.RibbonCM.xml");
        }

        #endregion

        #region Ribbon Callbacks
        //Create callback methods here. For more information about adding callback methods, visit http://go.microsoft.com/fwlink/?LinkID=271226

        public void Ribbon_Load(Office.IRibbonUI ribbonUI)
        {
            this.ribbon = ribbonUI;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Finds the manifest resource whose name matches ignoring case and returns its full text,
        /// or null if no name matches.
        /// </summary>
        private static string GetResourceText(string resourceName)
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            string[] resourceNames = asm.GetManifestResourceNames();
            for (int i = 0; i < resourceNames.Length; ++i)
            {
                if (string.Compare(resourceName, resourceNames[i], System.StringComparison.OrdinalIgnoreCase) == 0)
                {
                    using (StreamReader resourceReader = new StreamReader(asm.GetManifestResourceStream(resourceNames[i])))
                    {
                        if (resourceReader != null)
                        {
                            return resourceReader.ReadToEnd();
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// The resource text is joined to the brand with no separator, then a space and the
        /// selected phone are added.
        /// </summary>
        public string GetLabelContextMenuItem_Call(Office.IRibbonControl control)
        {
            return Resources.ResourceText.PlaceCall +_Engine.ConfigData.Brand + " " + _Engine.GetSelectedPhone();
        }
        public void DoContextMenuItem_Call(Office.IRibbonControl control)
        {
            _Engine.OutgoingCall(_Engine.GetSelectedPhone());
        }
        public bool GetVisibleContextMenuItem_Call(Office.IRibbonControl control)
        {
            return _Engine.CanOutgoingCall;
        }

        public string GetLabelContextMenuItem_Sms(Office.IRibbonControl control)
        {
            return Resources.ResourceText.SendSms +  _Engine.ConfigData.Brand + " " + _Engine.GetSelectedPhone();
        }
        public void DoContextMenuItem_Sms(Office.IRibbonControl control)
        {
            _Engine.OutgoingSms(_Engine.GetSelectedPhone(), string.Empty);
        }
        public bool GetVisibleContextMenuItem_Sms(Office.IRibbonControl control)
        {
            return _Engine.CanOutgoingSms;
        }

        public string GetLabelContextMenuItem_Fax(Office.IRibbonControl control)
        {
            return Resources.ResourceText.SendFax + _Engine.ConfigData.Brand + " " + _Engine.GetSelectedPhone();
        }
        public void DoContextMenuItem_Fax(Office.IRibbonControl control)
        {
            _Engine.OutgoingFax(_Engine.GetSelectedPhone(), string.Empty);
        }
        public bool GetVisibleContextMenuItem_Fax(Office.IRibbonControl control)
        {
            return _Engine.CanOutgoingFax;
        }

        public string GetMenuContentContact_Call(Office.IRibbonControl control)
        {
            return GetPhoneSubmenu(control, "Call", string.Empty);
        }

        /// <summary>
        /// Builds a dynamic menu with one button per contact phone whose type occurs as a substring
        /// of filter; an empty filter keeps every phone. For example, type "Mobile" and number
        /// "123" with postfix "Sms" gives id itemContact1, label "Mobile 123", handler
        /// DoPhoneSubmenuItem_Sms and tag "123".
        /// </summary>
        private string GetPhoneSubmenu(Office.IRibbonControl control, string postfix, string filter)
        {
            StringBuilder menu = new StringBuilder();
            menu.Append("<menu xmlns='http://schemas.microsoft.com/office/2009/07/customui'>");
            // Counts only the buttons actually added, so ids stay numbered 1, 2, 3 without gaps.
            int i = 1;
            foreach (Common.ContactPhoneSetItem phone in _Engine.GetContactPhoneSet(_Engine.Contact))
            {
                if (String.IsNullOrEmpty(filter) || filter.IndexOf(phone.PhoneType) > -1)
                    menu.AppendFormat("<button id='itemContact{3}' label='{0} {2}' onAction='DoPhoneSubmenuItem_{1}' tag='{2}'/>", 
                                        phone.PhoneType, postfix, phone.PhoneNumber, i++);
            }
            // A final button for another phone uses the same handler but sets no tag, and its id
            // is the same for call, SMS and fax menus.
            menu.AppendFormat("<button id='itemContactOtherCall' label='{0}' onAction='DoPhoneSubmenuItem_{1}'/>",
                Resources.ResourceText.OtherPhone, postfix);
            menu.Append("</menu>");
            return menu.ToString();
        }
        public string GetMenuContentContact_Sms(Office.IRibbonControl control)
        {
            return GetPhoneSubmenu(control, "Sms", string.Empty);
        }
        public string GetMenuContentContact_Fax(Office.IRibbonControl control)
        {
            return GetPhoneSubmenu(control, "Fax", string.Empty);
        }

        public string GetLabelMenuContact_Call(Office.IRibbonControl control)
        {
            return Resources.ResourceText.PlaceCall;
        }
        public string GetLabelMenuContact_Sms(Office.IRibbonControl control)
        {
            return Resources.ResourceText.SendSms;
        }
        public string GetLabelMenuContact_Fax(Office.IRibbonControl control)
        {
            return Resources.ResourceText.SendFax;
        }


        /// <summary>
        /// The tag set in GetPhoneSubmenu gives the number to dial.
        /// </summary>
        public void DoPhoneSubmenuItem_Call(Office.IRibbonControl control)
        {
            _Engine.OutgoingCall(control.Tag);
        }
        public void DoPhoneSubmenuItem_Sms(Office.IRibbonControl control)
        {
            _Engine.OutgoingSms(control.Tag, string.Empty);
        }
        public void DoPhoneSubmenuItem_Fax(Office.IRibbonControl control)
        {
            _Engine.OutgoingFax(control.Tag, string.Empty);
        }

        #endregion
    }
}
