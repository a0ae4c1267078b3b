// Stand-in for the Outlook interop assembly (Microsoft.Office.Interop.Outlook): a small in-memory
// Outlook with the members the add-in and the tray program call, and those the example host uses
// to do Outlook's part. Not Outlook: no MAPI store, no windows.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Microsoft.Office.Interop.Outlook
{
    public enum OlItemType { olMailItem = 0, olContactItem = 2, olPostItem = 6 }
    public enum OlUserPropertyType { olText = 1 }
    public enum OlDefaultFolders { olFolderInbox = 6, olFolderContacts = 10 }

    public delegate void ItemsEvents_ItemAddEventHandler(object Item);
    public delegate void InspectorsEvents_NewInspectorEventHandler(Inspector Inspector);

    public class Application
    {
        readonly Explorer _Explorer;

        public Application()
        {
            Session = new NameSpace(this);
            Inspectors = new Inspectors();
            _Explorer = new Explorer { CurrentFolder = Session.GetDefaultFolder(OlDefaultFolders.olFolderInbox) };
        }

        public NameSpace Session { get; private set; }
        public Inspectors Inspectors { get; private set; }

        public Explorer ActiveExplorer() { return _Explorer; }
        /// <summary>
        /// The type argument is ignored here, whereas Outlook accepts only "MAPI".
        /// </summary>
        public NameSpace GetNamespace(string type) { return Session; }

        public object CreateItem(OlItemType type)
        {
            switch (type)
            {
                case OlItemType.olPostItem: return new PostItem(this);
                case OlItemType.olContactItem: return new ContactItem(this);
                // Any type other than post or contact gives a MailItem here, whereas Outlook
                // creates an item of the type asked for.
                default: return new MailItem(this);
            }
        }
    }

    public class NameSpace
    {
        readonly Folder _Inbox, _Contacts;

        internal NameSpace(Application application)
        {
            _Inbox = new Folder(application, "Inbox");
            _Contacts = new Folder(application, "Contacts");
            AddressLists = new List<AddressList>();
            CurrentUser = new Recipient("me");
        }

        public MAPIFolder GetDefaultFolder(OlDefaultFolders folder)
        {
            // Every folder other than Contacts gives the Inbox here, whereas Outlook returns the
            // default folder that was asked for.
            return folder == OlDefaultFolders.olFolderContacts ? _Contacts : _Inbox;
        }

        public List<AddressList> AddressLists { get; private set; }
        public Recipient CurrentUser { get; private set; }
        public Recipient CreateRecipient(string address) { return new Recipient(address); }
    }

    public class Recipient
    {
        internal Recipient(string address) { AddressEntry = new AddressEntry { Address = address }; }
        public AddressEntry AddressEntry { get; private set; }
    }

    public class AddressList
    {
        public List<AddressEntry> AddressEntries { get; } = new List<AddressEntry>();
    }

    public class AddressEntry
    {
        public string Address { get; set; }
        public ContactItem Contact { get; set; }
        public ContactItem GetContact() { return Contact; }
    }

    public class MAPIFolder
    {
        internal MAPIFolder(Application application, string name)
        {
            Name = name;
            Folders = new Folders(application);
            Items = new Items(application, this);
        }

        public string Name { get; private set; }
        public Folders Folders { get; private set; }
        public Items Items { get; private set; }
    }

    public class Folder : MAPIFolder
    {
        internal Folder(Application application, string name) : base(application, name) { }
    }

    public class Folders : IEnumerable
    {
        readonly Application _Application;
        readonly List<Folder> _Folders = new List<Folder>();

        internal Folders(Application application) { _Application = application; }

        /// <summary>
        /// The folder type argument is ignored here, so every new folder is a plain Folder whatever
        /// type is passed.
        /// </summary>
        public MAPIFolder Add(string name, object type)
        {
            var folder = new Folder(_Application, name);
            _Folders.Add(folder);
            return folder;
        }

        public IEnumerator GetEnumerator() { return _Folders.GetEnumerator(); }
    }

    /// <summary>
    /// The items of a folder. ItemAdd is raised after the call that added the item has returned,
    /// through the adding thread's synchronization context, as Outlook does on its UI thread.
    /// </summary>
    public class Items : IEnumerable
    {
        readonly Application _Application;
        readonly MAPIFolder _Folder;
        readonly List<OutlookItem> _Items = new List<OutlookItem>();

        internal Items(Application application, MAPIFolder folder)
        {
            _Application = application;
            _Folder = folder;
        }

        public event ItemsEvents_ItemAddEventHandler ItemAdd;

        /// <summary>
        /// A new item that enters this folder when it is saved.
        /// </summary>
        public object Add(object type)
        {
            var item = (OutlookItem)_Application.CreateItem((OlItemType)type);
            item.Target = _Folder;
            return item;
        }

        public IEnumerator GetEnumerator() { return _Items.ToList().GetEnumerator(); }

        internal void Insert(OutlookItem item)
        {
            _Items.Add(item);
            (SynchronizationContext.Current ?? new SynchronizationContext()).Post(_ =>
            {
                var handler = ItemAdd;
                if (handler != null)
                    handler(item);
            }, null);
        }

        internal void Remove(OutlookItem item) { _Items.Remove(item); }
    }

    public abstract class OutlookItem
    {
        static int _LastEntryId;

        protected OutlookItem(Application application)
        {
            Application = application;
            EntryID = string.Empty;
        }

        public Application Application { get; private set; }
        public string EntryID { get; private set; }
        public MAPIFolder Parent { get; private set; }
        internal MAPIFolder Target { get; set; }

        public void Save()
        {
            // Ids come from one static counter shared by every Application and are written as 16
            // hex digits, not assigned by a store as in Outlook.
            if (EntryID == string.Empty)
                EntryID = Interlocked.Increment(ref _LastEntryId).ToString("X16");
            if (Target != null && Parent != Target)
                Move(Target);
        }

        /// <summary>
        /// The moved item keeps its EntryID.
        /// </summary>
        public object Move(MAPIFolder folder)
        {
            if (Parent != null)
                Parent.Items.Remove(this);
            Parent = Target = folder;
            folder.Items.Insert(this);
            return this;
        }
    }

    public class PostItem : OutlookItem
    {
        internal PostItem(Application application) : base(application)
        {
            UserProperties = new UserProperties();
            Actions = new Actions("Reply", "Reply All", "Forward", "Post Reply");
            Attachments = new Attachments();
        }

        public string Subject { get; set; }
        public string Body { get; set; }
        public string ConversationTopic { get { return Subject; } }
        public UserProperties UserProperties { get; private set; }
        public Actions Actions { get; private set; }
        public Attachments Attachments { get; private set; }
    }

    public class UserProperty
    {
        public string Name { get; internal set; }
        public object Value { get; set; }
    }

    public class UserProperties
    {
        readonly List<UserProperty> _Properties = new List<UserProperty>();

        /// <summary>
        /// The type and the two other arguments are ignored here, and a name already present is
        /// added again; the indexer then finds the first one.
        /// </summary>
        public UserProperty Add(string name, OlUserPropertyType type, object addToFolderFields, object displayFormat)
        {
            var property = new UserProperty { Name = name };
            _Properties.Add(property);
            return property;
        }

        /// <summary>
        /// Null when there is no property of that name.
        /// </summary>
        public UserProperty this[string name]
        {
            get { return _Properties.FirstOrDefault(p => p.Name == name); }
        }
    }

    public class Action
    {
        public string Name { get; internal set; }
        public bool Enabled { get; set; }
    }

    public class Actions
    {
        readonly List<Action> _Actions;

        internal Actions(params string[] names)
        {
            _Actions = names.Select(n => new Action { Name = n, Enabled = true }).ToList();
        }

        public Action this[string name] { get { return _Actions.FirstOrDefault(a => a.Name == name); } }
    }

    public class Attachment
    {
        public string FileName { get; internal set; }
        public byte[] Content { get; internal set; }
    }

    public class Attachments : IEnumerable
    {
        readonly List<Attachment> _Attachments = new List<Attachment>();

        /// <summary>
        /// Attaches a copy of the file at the path given as source.
        /// </summary>
        public Attachment Add(object source, object type, object position, object displayName)
        {
            // Only the file name and the bytes are kept; type, position and display name are
            // ignored here, whereas Outlook uses them.
            var attachment = new Attachment { FileName = Path.GetFileName((string)source), Content = File.ReadAllBytes((string)source) };
            _Attachments.Add(attachment);
            return attachment;
        }

        public IEnumerator GetEnumerator() { return _Attachments.GetEnumerator(); }
    }

    public class ContactItem : OutlookItem
    {
        internal ContactItem(Application application) : base(application) { }

        public string FullName { get; set; }
        public string NickName { get; set; }
        public string Email1Address { get; set; }
        public string BusinessTelephoneNumber { get; set; }
        public string Business2TelephoneNumber { get; set; }
        public string BusinessFaxNumber { get; set; }
        public string MobileTelephoneNumber { get; set; }
        public string HomeTelephoneNumber { get; set; }
        public string Home2TelephoneNumber { get; set; }
        public string OtherTelephoneNumber { get; set; }

        /// <summary>
        /// Opens the contact in an inspector.
        /// </summary>
        public void Display(object modal)
        {
            // The modal argument is ignored and no window opens: a new inspector with no Word
            // editor is only handed to the NewInspector handlers.
            Application.Inspectors.Open(new Inspector(this, null));
        }
    }

    public class MailItem : OutlookItem
    {
        internal MailItem(Application application) : base(application)
        {
            GetInspector = new Inspector(this, new Word.Document());
        }

        public string ReceivedByName { get; set; }
        public AddressEntry Sender { get; set; }
        public Inspector GetInspector { get; private set; }

        public void Display(object modal)
        {
            // This also ignores modal; each call raises NewInspector again with the same inspector
            // that was created with the item.
            Application.Inspectors.Open(GetInspector);
        }
    }

    public class Inspector
    {
        internal Inspector(object item, object wordEditor)
        {
            CurrentItem = item;
            WordEditor = wordEditor;
        }

        public object CurrentItem { get; private set; }
        public object WordEditor { get; private set; }
    }

    public class Inspectors
    {
        public event InspectorsEvents_NewInspectorEventHandler NewInspector;

        internal void Open(Inspector inspector)
        {
            var handler = NewInspector;
            if (handler != null)
                handler(inspector);
        }
    }

    public class Explorer
    {
        public MAPIFolder CurrentFolder { get; set; }
        public Selection Selection { get; } = new Selection();

        public void AddToSelection(object item) { Selection.Items.Add(item); }
        public void ClearSelection() { Selection.Items.Clear(); }
    }

    public class Selection
    {
        internal List<object> Items { get; } = new List<object>();

        public int Count { get { return Items.Count; } }

        /// <summary>
        /// 1-based, as in Outlook.
        /// </summary>
        public object this[object index] { get { return Items[(int)index - 1]; } }
    }
}

namespace Microsoft.Office.Interop.Word
{
    /// <summary>
    /// Stand-in for the Word editor of a mail inspector: only its selection's text.
    /// </summary>
    public class Document
    {
        public Application Application { get; } = new Application();
    }

    public class Application
    {
        public Selection Selection { get; } = new Selection();
    }

    public class Selection
    {
        public string Text { get; set; }
    }
}
