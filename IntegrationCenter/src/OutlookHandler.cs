/*
 * Finds a contact in Outlook's default contacts folder through COM interop and opens it. The
 * constructor attaches to the running Outlook instance when an OUTLOOK process exists and
 * otherwise creates a new one. ShowContact searches by phone number first, falls back to the name,
 * and opens the first match.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace IntegrationCenter
{
    public class OutlookHandler
    {
        private Microsoft.Office.Interop.Outlook.Application _Outlook;

        public OutlookHandler()
        {
            if (Process.GetProcessesByName("OUTLOOK").Count() > 0)
            {
                _Outlook = (Microsoft.Office.Interop.Outlook.Application)System.Runtime.InteropServices.Marshal.GetActiveObject("Outlook.Application");
            }
            else
            {
                // Creates a new COM object from this class id and casts it to the Outlook
                // application interface.
                Type t = Type.GetTypeFromCLSID(new Guid("0006F03A-0000-0000-C000-000000000046"));
                _Outlook = (Microsoft.Office.Interop.Outlook.Application)Activator.CreateInstance(t);
            }
        }

        public void ShowContact(string contactName, string contactPhone)
        {
            Microsoft.Office.Interop.Outlook.ContactItem contact = FindContactByPhone(contactPhone);
            if (contact == null)
            {
                contact = FindContactByName(contactName);
            }
            if (contact != null)
            {
                // Display(false) opens the contact window without blocking. If neither search
                // finds a contact, nothing is shown.
                contact.Display(false);
            }
        }

        private Microsoft.Office.Interop.Outlook.ContactItem FindContactByPhone(string sourcePhone)
        {
            Microsoft.Office.Interop.Outlook.MAPIFolder folder = _Outlook.GetNamespace("MAPI").GetDefaultFolder(Microsoft.Office.Interop.Outlook.OlDefaultFolders.olFolderContacts);
            // Both the sought number and every stored number go through
            // PhoneFinder.NormalizePhone, so they are compared in the same normalized form.
            string normPhone = Common.PhoneFinder.NormalizePhone(sourcePhone);

            foreach (Microsoft.Office.Interop.Outlook.ContactItem item in folder.Items)
            {
                // Seven phone and fax fields are compared. The first contact in folder order with
                // any match wins.
                if ((Common.PhoneFinder.NormalizePhone(item.BusinessTelephoneNumber) == normPhone)
                    || (Common.PhoneFinder.NormalizePhone(item.Business2TelephoneNumber) == normPhone)
                    || (Common.PhoneFinder.NormalizePhone(item.HomeTelephoneNumber) == normPhone)
                    || (Common.PhoneFinder.NormalizePhone(item.Home2TelephoneNumber) == normPhone)
                    || (Common.PhoneFinder.NormalizePhone(item.MobileTelephoneNumber) == normPhone)
                    || (Common.PhoneFinder.NormalizePhone(item.BusinessFaxNumber) == normPhone)
                    || (Common.PhoneFinder.NormalizePhone(item.OtherTelephoneNumber) == normPhone)
                    ) return item;
            }

            return null;
        }

        private Microsoft.Office.Interop.Outlook.ContactItem FindContactByName(string contactName)
        {
            Microsoft.Office.Interop.Outlook.MAPIFolder folder = _Outlook.GetNamespace("MAPI").GetDefaultFolder(Microsoft.Office.Interop.Outlook.OlDefaultFolders.olFolderContacts);

            foreach (Microsoft.Office.Interop.Outlook.ContactItem item in folder.Items)
            {
                // Compares case-insensitively with the nickname or the full name, and returns the
                // first contact that matches either.
                if ((String.Compare(item.NickName, contactName, true) == 0) || (String.Compare(item.FullName, contactName, true) == 0))
                {
                    return item;
                }
            }

            return null;
        }
    }
}
