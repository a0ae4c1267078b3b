/*
 * Connects an Outlook add-in to a local integration server through a socket client, turning user
 * actions into JSON commands and filing queued incoming SMS and fax items into Outlook folders.
 * Start reads settings, configures logging, builds both folder handlers, wires the client
 * callbacks and starts a Windows Forms timer, whose ticks run on the UI thread. Each tick reopens
 * a closed client, drains the sms and fax queues, asks for config again while no brand is set, and
 * then runs each folder handler's own tick. Config arrives as the server's reply to a Config
 * command and gates the CanOutgoing properties. When an outgoing command cannot be sent, the
 * client is stopped, and a later tick reopens it.
 */
using System;
using System.Collections.Generic;
using IntegrationClient;
using Common;
using Newtonsoft.Json;
using log4net;
using System.IO;
using Configuration;
using Resources;


using System.Windows.Forms;

using Outlook = Microsoft.Office.Interop.Outlook;

namespace OutlookAddIn
{
    public class AddInEngine
    {
        /// <summary>
        /// Null until Start runs; Contact, FindAddressEntry, GetMyEmail and the folder handlers all
        /// depend on it.
        /// </summary>
        private Outlook.Application _Application;
        private Timer _PollingTimer;        
        /// <summary>
        /// Static, so it is shared by every engine instance; PollingTimerCallback uses it to skip a
        /// call while an earlier one is still running.
        /// </summary>
        private static bool _PollingNow = false;
        private SMSFolderHandler _SMSFolderHandler;
        private FaxFolderHandler _FaxFolderHandler;
        private AppIntClient _IntegrationClient = new AppIntClient();
        /// <summary>
        /// Starts as a default instance so ConfigData never returns null before the server's first
        /// reply.
        /// </summary>
        private ConfigData _ConfigDataInt = new ConfigData();

        public Outlook.MailItem MailItem { get; set; }

        /// <summary>
        /// Outlook collections are 1-based, so Selection[1] is the first selected item; a
        /// non-contact selection gives null through the as cast.
        /// </summary>
        public Outlook.ContactItem Contact
        {
            get
            {
                try
                {
                    var folder = _Application.ActiveExplorer().CurrentFolder;
                    if (_Application.ActiveExplorer().Selection.Count > 0)
                        return (_Application.ActiveExplorer().Selection[1] as Outlook.ContactItem);
                }
                catch (Exception e)
                {
                    // Failures such as having no active explorer are logged, and the property
                    // returns null instead of throwing.
                    Log.ErrorFormat("Error get contact: {0}", e.Message);
                }
                return null;
            }
        }

       
        /// <summary>
        /// Looks up the logger on every access rather than caching it.
        /// </summary>
        public log4net.ILog Log { get { return log4net.LogManager.GetLogger(typeof(AddInEngine)); } }

        /// <summary>
        /// The order matters: folder handlers and client callbacks are set up before the timer
        /// starts, so the first tick finds both handlers non-null and the client reports connect
        /// and receive events. UIUpdateTimeout is used as the timer interval in milliseconds.
        /// </summary>
        public void Start(Outlook.Application app)
        {
            General settings = Configuration.General.Get();
            settings.Read();

            log4net.Config.XmlConfigurator.Configure();

            _Application = app;

            AttachFolderHandlers();

            _IntegrationClient.OnOpen = () => OnServerConnected();
            _IntegrationClient.OnMessageReceived = (string s) => OnServerMessageReceived(s);

            _PollingTimer = new Timer();
            _PollingTimer.Interval = settings.UIUpdateTimeout;
            _PollingTimer.Tick += new EventHandler((object sender, EventArgs e) => OnPollingTimer());
            _PollingTimer.Start();
        }

        /// <summary>
        /// Requires a prior Start, because _PollingTimer is null until then and Stop would throw.
        /// </summary>
        public void Stop()
        {
            _PollingTimer.Stop();
            _PollingTimer.Dispose();
            _IntegrationClient.Stop();
        }

        /// <summary>
        /// SendCommand returns false when the client is closed or Send fails; stopping the client
        /// then makes the next tick's Opened check start it again.
        /// </summary>
        public void OutgoingCall(string phoneNumber)
        {
            if (!SendCommand(new IntCommandFromClient
            { 
                CommandName = IntCommandName.OutgoingCall, 
                RecipientPhoneNumber = phoneNumber
            }))
                _IntegrationClient.Stop();
        }

        public void OutgoingSms(string phoneNumber, string text)
        {
            
            if (!SendCommand(new IntCommandFromClient
            {
                CommandName = IntCommandName.OutgoingSms,
                RecipientPhoneNumber = phoneNumber,
                Text = text
            }))
                _IntegrationClient.Stop();
        }

        public void OutgoingFax(string phoneNumber, string recipientName)
        {
            if (!SendCommand(new IntCommandFromClient
            {
                CommandName = IntCommandName.OutgoingFax,
                RecipientPhoneNumber = phoneNumber,
                RecipientName = recipientName
            }))
                _IntegrationClient.Stop();
        }

       

       

        /// <summary>
        /// FindPhones returns a list sorted by its int key, so Values[0] is the match with the
        /// smallest key; with no selection or no match the result is empty.
        /// </summary>
        public string GetSelectedPhone()
        {
            SortedList<int, PhoneFinder.PhoneItem> phones = PhoneFinder.FindPhones(GetSelectedText());
            if (phones.Count > 0)
                return PhoneFinder.NormalizePhone(phones.Values[0].PhoneNumber);
            return string.Empty;
        }

        /// <summary>
        /// Reads the selection from the Word editor of the mail's inspector; any COM or cast
        /// failure gives an empty string.
        /// </summary>
        public string GetSelectedText()
        {
            if (MailItem != null)
            {
                try
                {
                    Outlook.Inspector insp = MailItem.GetInspector;
                    return ((Microsoft.Office.Interop.Word.Document)insp.WordEditor).Application.Selection.Text;
                }
                catch
                {
                    return string.Empty;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// The setter ignores null, so the getter never returns null and the CanOutgoing properties
        /// can read its flags directly.
        /// </summary>
        public ConfigData ConfigData
        {
            get
            {
                ConfigData value = null;
                lock (_ConfigDataInt)
                    value = _ConfigDataInt;
                return value;
            }
            set
            {
                if(value != null)
                    lock (_ConfigDataInt)
                        _ConfigDataInt = value;
            }
        }

        /// <summary>
        /// Both must hold: an open client and the matching flag from the last config, which is the
        /// default ConfigData until a reply arrives.
        /// </summary>
        public bool CanOutgoingCall
        {
            get
            {
                return _IntegrationClient.Opened && ConfigData.EnableCall;
            }
        }

        public bool CanOutgoingSms
        {
            get
            {
                return _IntegrationClient.Opened && ConfigData.EnableSms;
            }
        }

        public bool CanOutgoingFax
        {
            get 
            {
                return _IntegrationClient.Opened && ConfigData.EnableFax;
            }
        }

        /// <summary>
        /// Numbers are checked in a fixed order and empty fields are skipped, while duplicates are
        /// kept; a null contact gives an empty list. For example, a contact with only mobile and
        /// home numbers yields two items, mobile first, each normalized.
        /// </summary>
        public IEnumerable<ContactPhoneSetItem> GetContactPhoneSet(Outlook.ContactItem contact)
        {
            List<ContactPhoneSetItem> list = new List<ContactPhoneSetItem>();
            if (contact != null)
            {
                if (!String.IsNullOrEmpty(contact.BusinessTelephoneNumber))
                    list.Add(new ContactPhoneSetItem { PhoneType = ResourceText.WorkPhone, PhoneNumber = PhoneFinder.NormalizePhone(contact.BusinessTelephoneNumber) });
                if (!String.IsNullOrEmpty(contact.Business2TelephoneNumber))
                    list.Add(new ContactPhoneSetItem { PhoneType = ResourceText.WorkPhone + " 2", PhoneNumber = PhoneFinder.NormalizePhone(contact.Business2TelephoneNumber) });
                if (!String.IsNullOrEmpty(contact.BusinessFaxNumber))
                    list.Add(new ContactPhoneSetItem { PhoneType = ResourceText.WorkFaxPhone, PhoneNumber = PhoneFinder.NormalizePhone(contact.BusinessFaxNumber) });
                if (!String.IsNullOrEmpty(contact.MobileTelephoneNumber))
                    list.Add(new ContactPhoneSetItem { PhoneType = ResourceText.MobilePhone, PhoneNumber = PhoneFinder.NormalizePhone(contact.MobileTelephoneNumber) });
                if (!String.IsNullOrEmpty(contact.HomeTelephoneNumber))
                    list.Add(new ContactPhoneSetItem { PhoneType = ResourceText.HomePhone, PhoneNumber = PhoneFinder.NormalizePhone(contact.HomeTelephoneNumber) });
                if (!String.IsNullOrEmpty(contact.Home2TelephoneNumber))
                    list.Add(new ContactPhoneSetItem { PhoneType = ResourceText.HomePhone + " 2", PhoneNumber = PhoneFinder.NormalizePhone(contact.Home2TelephoneNumber) });
                if (!String.IsNullOrEmpty(contact.OtherTelephoneNumber))
                    list.Add(new ContactPhoneSetItem { PhoneType = ResourceText.OtherPhone, PhoneNumber = PhoneFinder.NormalizePhone(contact.OtherTelephoneNumber) });
            }
            return list;
        }

        /// <summary>
        /// Resolves the contact linked to the mail's sender address entry; the result is null when
        /// there is no mail, no sender entry, or no linked contact.
        /// </summary>
        public Outlook.ContactItem MailContact
        {
            get
            {
                Outlook.ContactItem result = null;
                if (MailItem != null)
                {
                    Outlook.AddressEntry contactaddress = MailContactAddress;
                    if (contactaddress != null)
                        return contactaddress.GetContact();
                }
                return result;
            }
        }

        /// <summary>
        /// Falls back to the sender address when no linked contact has a full name, and to an empty
        /// string when there is no sender either.
        /// </summary>
        public string ContactName
        {
            get
            {
                Outlook.ContactItem contact = MailContact;

                if (contact != null && !String.IsNullOrEmpty(contact.FullName))
                    return contact.FullName;
                else
                    return MailContactAddress != null ? MailContactAddress.Address : string.Empty;
            }
        }

        /// <summary>
        /// Returns the Sender entry only when ReceivedByName is set; otherwise, or with no mail, it
        /// returns null.
        /// </summary>
        private Outlook.AddressEntry MailContactAddress
        {
            get
            {
                if (MailItem != null)
                {
                    if (MailItem.ReceivedByName != null)
                        return MailItem.Sender;
                    else
                        return null;
                }
                return null;
            }
        }

        /// <summary>
        /// Serializes the command with Newtonsoft JSON and returns false without sending while the
        /// client is closed.
        /// </summary>
        private bool SendCommand(IntCommandFromClient command)
        {
            if (_IntegrationClient.Opened)
            {
                string s = JsonConvert.SerializeObject(command);
                return _IntegrationClient.Send(s);
            }
            return false;
        }

        /// <summary>
        /// The engine arrives as the untyped state argument; the finally block clears the guard
        /// flag even when OnPollingTimer throws.
        /// </summary>
        private static void PollingTimerCallback(Object info)
        {
            if (_PollingNow)
                return;
            AddInEngine engine = info as AddInEngine;
            _PollingNow = true;
            try
            {
                if(engine != null)
                    engine.OnPollingTimer();
            }
            finally
            {
                _PollingNow = false;
            }
        }

        /// <summary>
        /// Queues are drained before the handler ticks, so items filed in this tick are already
        /// present when the handlers run.
        /// </summary>
        private void OnPollingTimer()
        {
            if (!this._IntegrationClient.Opened)
            {
                Configuration.General settings = Configuration.General.Get();
                // The port is read from the general settings on each reconnect attempt.
                _IntegrationClient.Start(settings.IntegrationSocketPort);
            }
            CheckIncomingSms();
            CheckIncomingFax();
            // Sends the config request again on every tick for as long as the stored config has an
            // empty Brand.
            if(String.IsNullOrEmpty(this.ConfigData.Brand))
                this.CheckConfig();

            _SMSFolderHandler.OnTimer();
            _FaxFolderHandler.OnTimer();
        }

        /// <summary>
        /// Loops until the queue has no more sms items. A queue file is deleted only after its item
        /// is filed, so an item that fails to file stays in the queue; the loop then stops, and the
        /// item waits for the next tick.
        /// </summary>
        private void CheckIncomingSms()
        {
            InSmsData data;
            string processedFileName;
            do
            {
                // Reset on each pass so that a failed read cannot leave the previous item in data.
                data = null;
                processedFileName = "";
                try
                {
                    data = MessageQueueManager.CheckReadItem<InSmsData>(Configuration.General.Get().QueueFolder, "sms", out processedFileName);
                    if (data != null)
                    {
                        // The subject is the SMSSubj resource text followed directly by the
                        // number, for example SMSSubj + "123" when the number is "123".
                        _SMSFolderHandler.AddAnItem(data.PhoneNumber, String.Format("{0}{1}", ResourceText.SMSSubj, data.PhoneNumber), data.Message, data.Guid);
                        File.Delete(processedFileName);
                    }
                }
                catch (Exception e)
                {
                    Log.ErrorFormat("Error check  sms item: {0}", e.Message);
                    break;
                }
            }
            while (data != null);
        }

        /// <summary>
        /// Scans every address list and entry in turn and compares the linked contact's EntryID;
        /// when none matches, it builds an entry from the contact's first email address.
        /// </summary>
        private Outlook.AddressEntry FindAddressEntry(Outlook.ContactItem contact)
        {
            foreach(Outlook.AddressList list in _Application.GetNamespace("MAPI").AddressLists)
            {
                foreach (Outlook.AddressEntry entry in list.AddressEntries)
                {
                    if (entry.GetContact().EntryID == contact.EntryID)
                        return entry;
                }
            }
            return _Application.Session.CreateRecipient(contact.Email1Address).AddressEntry;
        }


        private string GetMyEmail()
        {
            // Returns the address of the current session user's own entry.
            return _Application.Session.CurrentUser.AddressEntry.Address;
        }

        /// <summary>
        /// Works like CheckIncomingSms, except that an exception leaves data holding the last item,
        /// and the break is what ends the loop.
        /// </summary>
        private void CheckIncomingFax()
        {
            InFaxData data = null;
            string processedFileName;
            do
            {
                try
                {
                    data = MessageQueueManager.CheckReadItem<InFaxData>(Configuration.General.Get().QueueFolder, "fax", out processedFileName);
                    if (data != null)
                    {
                        // A null message is filed as an empty body.
                        var faxItem = _FaxFolderHandler.AddAnItem(data.SenderPhoneNumber, String.Format("{0}{1}", ResourceText.FAXSubj, data.SenderPhoneNumber), data.Message != null ? data.Message : string.Empty, data.Guid);
                        if (faxItem != null)
                        {
                            // Each file is decoded from Base64 into a temp file in the queue
                            // folder, because Attachments.Add takes a path; the name joins the
                            // current tick count, the sender number and an extension mapped from
                            // the MIME type.
                            for (int i = 0; i < data.FileCount; i++)
                            {
                                string tmpFile = String.Format(Configuration.General.Get().QueueFolder + "\\fax_{0}_{1}.{2}", DateTime.Now.Ticks, data.SenderPhoneNumber, MIMEAssistant.GetFileExt(data.Files[i].MimeType));
                                Byte[] bytes =Base64Converter.ConvertFromBase64(data.Files[i].Base64);
                                using (FileStream strm = File.Create(tmpFile))
                                    strm.Write(bytes, 0, bytes.Length);
                                // Type.Missing fills the optional COM parameters of
                                // Attachments.Add.
                                faxItem.Attachments.Add(tmpFile, System.Type.Missing, System.Type.Missing, System.Type.Missing);
                                // The item is saved after each attachment, and the temp file is
                                // deleted only after the save.
                                faxItem.Save();
                                File.Delete(tmpFile);
                            }
                        }
                        // The queue file is deleted even when AddAnItem returned null, so such an
                        // item is dropped without attachments.
                        File.Delete(processedFileName);
                    }
                }
                catch (Exception e)
                {
                    Log.ErrorFormat("Error check fax item: {0}", e.Message);
                    break;
                }
            }
            while (data != null);
        }


        private void OnServerConnected()
        {
            // Requests config as soon as the connection opens, so the CanOutgoing flags update
            // without waiting for a tick.
            CheckConfig();
        }

        private void CheckConfig()
        {
            SendCommand(new IntCommandFromClient()
            {
                CommandName = IntCommandName.Config
            });
        }

        private void OnServerMessageReceived(string message)
        {
            try
            {
                IntMessageFromServer command = JsonConvert.DeserializeObject<IntMessageFromServer>(message);
                // Only Config messages are acted on, matched case-insensitively; any other command
                // is ignored.
                if ( String.Compare(command.CommandName, IntCommandName.Config, true) == 0)
                {
                    Log.DebugFormat("Output incoming data: {0}", command.Data);
                    // Data holds a second JSON string that is parsed on its own; a parse failure
                    // is logged and leaves the current config in place.
                    ConfigData = JsonConvert.DeserializeObject<ConfigData>(command.Data);
                }
            }
            catch (Exception e)
            {
                Log.ErrorFormat("Error parsing internal message: {0}", e.Message);
            }
        }

        private void AttachFolderHandlers()
        {
            Log.Debug("AttachFolderHandlers");
            // Only the SMS handler gets a reference back to the engine.
            _SMSFolderHandler = new SMSFolderHandler(ResourceText.OutlookSmsFolder, _Application, this);
            _FaxFolderHandler = new FaxFolderHandler(ResourceText.OutlookFaxFolder, _Application);
        }
    }
}
