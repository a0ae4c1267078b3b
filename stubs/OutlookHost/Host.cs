// Example host: does Outlook's part of loading and driving the add-in, on the stand-in Outlook of
// stubs/Office. Not Outlook. It runs a Windows Forms message loop (the add-in polls on a Windows
// Forms Timer) and takes typed lines; README.md lists them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using OutlookAddIn;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace OutlookHost
{
    public class Host : IDisposable
    {
        /// <summary>
        /// The control Outlook hands to a callback: only its Tag. The add-in holds IRibbonControl
        /// itself as an embedded interop type, so the host makes it as a proxy of that type.
        /// </summary>
        class RibbonControl : System.Runtime.Remoting.Proxies.RealProxy
        {
            static readonly Type ControlType = typeof(RibbonCM).GetMethod("DoContextMenuItem_Call").GetParameters()[0].ParameterType;
            readonly string _Tag;

            RibbonControl(string tag) : base(ControlType) { _Tag = tag; }

            public static object Create(string tag) { return new RibbonControl(tag).GetTransparentProxy(); }

            public override System.Runtime.Remoting.Messaging.IMessage Invoke(System.Runtime.Remoting.Messaging.IMessage message)
            {
                // Every member of the proxied control, Id and Context included, returns the tag
                // here, whereas Outlook's control gives its own id, its context and its tag.
                return new System.Runtime.Remoting.Messaging.ReturnMessage(_Tag, null, 0, null, (System.Runtime.Remoting.Messaging.IMethodCallMessage)message);
            }
        }

        class RibbonUI : Microsoft.Office.Core.IRibbonUI
        {
        }

        static readonly XNamespace Ns = "http://schemas.microsoft.com/office/2009/07/customui";
        static readonly Dictionary<string, string> Menus = new Dictionary<string, string> { { "text", "ContextMenuText" }, { "contact", "ContextMenuContactItem" } };
        static readonly string[] PhoneFields = { "business", "business2", "businessfax", "mobile", "home", "home2", "other" };

        readonly Thread _UiThread;
        Control _Invoker;
        Outlook.Application _Outlook;
        ThisAddIn _AddIn;
        Microsoft.Office.Core.IRibbonExtensibility _Ribbon;
        XDocument _Xml;
        // Buttons of the dynamic menus as last shown: "menu id/button id" -> (onAction, tag).
        readonly Dictionary<string, Tuple<string, string>> _DynamicButtons = new Dictionary<string, Tuple<string, string>>();

        /// <summary>
        /// Creates Outlook with an Inbox and a Contacts folder on a UI thread, loads the add-in and
        /// takes its ribbon XML.
        /// </summary>
        public Host()
        {
            var ready = new ManualResetEvent(false);
            _UiThread = new Thread(() =>
            {
                _Invoker = new Control();
                _Invoker.CreateControl();
                IntPtr handle = _Invoker.Handle;
                _Outlook = new Outlook.Application();
                _AddIn = new ThisAddIn();
                _Ribbon = _AddIn.Load(_Outlook);
                // Only the explorer ribbon is asked for; Outlook also calls GetCustomUI for each
                // inspector ribbon type.
                _Xml = XDocument.Parse(_Ribbon.GetCustomUI("Microsoft.Outlook.Explorer"));
                // The onLoad callback gets a ribbon UI that has no members, so nothing such as
                // Invalidate can be called back on it as it can in Outlook.
                Callback((string)_Xml.Root.Attribute("onLoad"), new RibbonUI());
                ready.Set();
                Application.Run();
            });
            _UiThread.SetApartmentState(ApartmentState.STA);
            _UiThread.IsBackground = true;
            _UiThread.Start();
            ready.WaitOne();
        }

        /// <summary>
        /// Runs one typed line on the UI thread and returns what it shows.
        /// </summary>
        public string Execute(string line)
        {
            return (string)_Invoker.Invoke(new Func<string>(() =>
            {
                try
                {
                    return Run(line.Trim());
                }
                catch (Exception ex)
                {
                    return "error: " + ex.Message;
                }
            }));
        }

        public void Dispose()
        {
            _Invoker.Invoke(new Action(() =>
            {
                _AddIn.Unload();
                Application.ExitThread();
            }));
            _UiThread.Join();
        }

        object Callback(string name, params object[] args)
        {
            return _Ribbon.GetType().GetMethod(name).Invoke(_Ribbon, args);
        }

        Outlook.Folder Inbox { get { return (Outlook.Folder)_Outlook.Session.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderInbox); } }
        Outlook.MAPIFolder Contacts { get { return _Outlook.Session.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderContacts); } }

        Outlook.Folder Folder(string name)
        {
            return Inbox.Folders.Cast<Outlook.Folder>().FirstOrDefault(f => string.Compare(f.Name, name, true) == 0);
        }

        string Run(string line)
        {
            string command = line.Split(' ')[0];
            string rest = line.Length > command.Length ? line.Substring(command.Length + 1) : string.Empty;
            var output = new StringBuilder();
            switch (command)
            {
                case "folders":
                    foreach (Outlook.Folder folder in Inbox.Folders)
                        output.AppendLine("Inbox/" + folder.Name);
                    break;
                case "contact":
                    // contact NAME;business=NUMBER;mobile=NUMBER;...
                    string[] parts = rest.Split(';');
                    var contact = (Outlook.ContactItem)Contacts.Items.Add(Outlook.OlItemType.olContactItem);
                    contact.FullName = parts[0].Trim();
                    foreach (string field in parts.Skip(1))
                    {
                        string[] pair = field.Split('=');
                        string property = new[] { "BusinessTelephoneNumber", "Business2TelephoneNumber", "BusinessFaxNumber", "MobileTelephoneNumber",
                            "HomeTelephoneNumber", "Home2TelephoneNumber", "OtherTelephoneNumber" }[Array.IndexOf(PhoneFields, pair[0].Trim())];
                        typeof(Outlook.ContactItem).GetProperty(property).SetValue(contact, pair[1].Trim());
                    }
                    contact.Save();
                    output.AppendLine("contact added: " + contact.FullName);
                    break;
                case "select":
                    _Outlook.ActiveExplorer().ClearSelection();
                    _Outlook.ActiveExplorer().CurrentFolder = Contacts;
                    _Outlook.ActiveExplorer().AddToSelection(Contacts.Items.Cast<Outlook.ContactItem>().First(c => c.FullName == rest));
                    output.AppendLine("selected: " + rest);
                    break;
                case "mail":
                    var mail = (Outlook.MailItem)_Outlook.CreateItem(Outlook.OlItemType.olMailItem);
                    ((Microsoft.Office.Interop.Word.Document)mail.GetInspector.WordEditor).Application.Selection.Text = rest;
                    mail.Display(false);
                    output.AppendLine("mail open, selected: " + rest);
                    break;
                case "menu":
                    _DynamicButtons.Clear();
                    var menu = _Xml.Descendants(Ns + "contextMenu").First(m => (string)m.Attribute("idMso") == Menus[rest]);
                    foreach (XElement control in menu.Elements())
                        ShowControl(control, output);
                    break;
                case "click":
                    XElement button = _Xml.Descendants().FirstOrDefault(e => (string)e.Attribute("id") == rest && e.Attribute("onAction") != null);
                    Tuple<string, string> action = button != null ? Tuple.Create((string)button.Attribute("onAction"), (string)button.Attribute("tag")) : _DynamicButtons[rest];
                    Callback(action.Item1, RibbonControl.Create(action.Item2));
                    output.AppendLine("clicked " + rest);
                    break;
                case "post":
                    // post FOLDER TOPIC | BODY, with \n for a new line in the body
                    string folderName = rest.Split(' ')[0];
                    string[] topicBody = rest.Substring(folderName.Length + 1).Split(new[] { '|' }, 2);
                    var post = (Outlook.PostItem)Folder(folderName).Items.Add(Outlook.OlItemType.olPostItem);
                    post.Subject = topicBody[0].Trim();
                    post.Body = topicBody.Length > 1 ? topicBody[1].Trim().Replace("\\n", Environment.NewLine) : string.Empty;
                    post.Save();
                    output.AppendLine("posted in " + folderName);
                    break;
                case "list":
                    foreach (Outlook.PostItem item in Folder(rest).Items.OfType<Outlook.PostItem>())
                    {
                        output.AppendLine(string.Format("post: {0} | {1}", item.Subject, item.Body));
                        foreach (Outlook.Attachment attachment in item.Attachments)
                            output.AppendLine(string.Format("  attachment: {0} ({1} bytes)", attachment.FileName, attachment.Content.Length));
                    }
                    break;
                default:
                    output.AppendLine("commands: folders | contact NAME;business=N;mobile=N;... | select NAME | mail TEXT | menu text|contact | click ID | post FOLDER TOPIC | BODY | list FOLDER | quit");
                    break;
            }
            return output.ToString().TrimEnd();
        }

        void ShowControl(XElement control, StringBuilder output)
        {
            var ribbonControl = RibbonControl.Create((string)control.Attribute("tag"));
            string visible = (string)control.Attribute("getVisible");
            if (visible != null && !(bool)Callback(visible, ribbonControl))
                return;
            string label = (string)control.Attribute("getLabel") != null ? (string)Callback((string)control.Attribute("getLabel"), ribbonControl) : (string)control.Attribute("label");
            output.AppendLine(string.Format("[{0}] {1}", (string)control.Attribute("id"), label));
            string content = (string)control.Attribute("getContent");
            if (content == null)
                return;
            foreach (XElement button in XElement.Parse((string)Callback(content, ribbonControl)).Elements())
            {
                string id = (string)control.Attribute("id") + "/" + (string)button.Attribute("id");
                _DynamicButtons[id] = Tuple.Create((string)button.Attribute("onAction"), (string)button.Attribute("tag"));
                output.AppendLine(string.Format("  [{0}] {1}", id, (string)button.Attribute("label")));
            }
        }
    }

    static class Program
    {
        static void Main(string[] args)
        {
            using (var host = new Host())
            {
                Console.WriteLine("Outlook stand-in running with the add-in loaded; type a line, or quit.");
                string line;
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                {
                    if (line.Trim() != "")
                        Console.WriteLine(host.Execute(line));
                }
            }
        }
    }
}
