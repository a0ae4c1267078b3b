/*
 * Runs the Outlook add-in in a host and checks its menus, folders and posts against an
 * AppIntServer on a free local port, which answers Config and records outgoing call, SMS and fax
 * commands. The fixture sets things up in this order: it keeps a copy of the general settings,
 * writes the test port, queue folder and UI timeout, starts the server and only then creates the
 * host. On dispose it puts the saved settings back. Each test instance first waits until the text
 * menu shows the brand "Acme", then empties the command queue so that Sent sees only that test's
 * commands.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using Common;
using IntegrationServer;
using OutlookHost;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The add-in loaded through ThisAddIn by the example host on the stand-in Outlook, linked to
    /// an integration server that answers Config.
    /// </summary>
    public class AddInFixture : IDisposable
    {
        /// <summary>
        /// A separate instance, read before the shared settings are changed, so that Dispose can
        /// write the earlier values back.
        /// </summary>
        readonly Configuration.General _Saved = new Configuration.General();
        public readonly int Port = Helpers.FreePort();
        public readonly string Queue = Helpers.TempFolder();
        public readonly ConcurrentQueue<IntCommandFromClient> Commands = new ConcurrentQueue<IntCommandFromClient>();
        /// <summary>
        /// Counts the Config replies sent. A server restart in one test can add more, which is why
        /// the check is only "at least one".
        /// </summary>
        public int ConfigRequests;
        public AppIntServer Server;
        public readonly Host Host;

        public AddInFixture()
        {
            // Must run before the shared settings object is changed, or the values to restore
            // would already be the test values.
            _Saved.Read();
            var settings = Configuration.General.Get();
            settings.Read();
            settings.IntegrationSocketPort = Port;
            settings.QueueFolder = Queue;
            settings.UIUpdateTimeout = 200;
            settings.Write();
            StartServer();
            Host = new Host();
        }

        /// <summary>
        /// Builds a new server each time, so a test that stops the server can call this again to
        /// relink. The Config reply's brand "Acme" is what every "via Acme" wait and menu assertion
        /// depends on.
        /// </summary>
        public void StartServer()
        {
            Server = new AppIntServer();
            Server.CommandHandlers[IntCommandName.Config] = (c, session) =>
            {
                ConfigRequests++;
                Server.Send(IntCommandName.Config, new ConfigData { Brand = "Acme", EnableCall = true, EnableSms = true, EnableFax = true }, session);
            };
            // Each outgoing call, SMS and fax command is queued for Sent, and no reply is sent
            // back.
            foreach (string name in new[] { IntCommandName.OutgoingCall, IntCommandName.OutgoingSms, IntCommandName.OutgoingFax })
                Server.CommandHandlers[name] = (c, session) => Commands.Enqueue(c);
            // If the port cannot be taken, the whole fixture fails here, before the host exists.
            Assert.True(Server.Start(Port));
        }

        /// <summary>
        /// Waits up to the default ten seconds for one command and formats it as "name
        /// number|text". For example, a call to +15551234567 with no text gives "OutgoingCall
        /// +15551234567|".
        /// </summary>
        public string Sent()
        {
            Assert.True(Helpers.WaitFor(() => Commands.Count > 0));
            IntCommandFromClient command;
            Commands.TryDequeue(out command);
            return string.Format("{0} {1}|{2}", command.CommandName, command.RecipientPhoneNumber, command.Text);
        }

        /// <summary>
        /// Closes the host before stopping the server, then restores the settings saved at
        /// construction.
        /// </summary>
        public void Dispose()
        {
            Host.Dispose();
            Server.Stop();
            _Saved.Write();
        }
    }

    public class AddInTests : IClassFixture<AddInFixture>
    {
        readonly AddInFixture _F;
        readonly Host _Host;

        public AddInTests(AddInFixture fixture)
        {
            _F = fixture;
            _Host = fixture.Host;
            // The brand shows in the menu only once the add-in has linked and received Config, so
            // each test starts linked.
            Assert.True(Helpers.WaitFor(() => _Host.Execute("menu text").Contains("via Acme")));
            // Drops commands left by an earlier test that shares the fixture, so Sent reads only
            // this test's commands.
            while (_F.Commands.TryDequeue(out _)) { }
        }

        [Fact]
        public void StartMakesTheFoldersAndAsksForConfig()
        {
            // Carriage returns are stripped, so the comparison holds with either line ending.
            Assert.Equal("Inbox/SMS\nInbox/Fax", _Host.Execute("folders").Replace("\r", ""));
            Assert.True(_F.ConfigRequests >= 1);
        }

        [Fact]
        public void MailTextMenuOffersTheSelectedNumberWhileLinked()
        {
            // The number written with spaces, "+1 555 123 4567", is offered in the menu below as
            // +15551234567.
            _Host.Execute("mail please call +1 555 123 4567 today");
            Assert.Equal(new[] { "[ContextMenuItemCall] Place call via Acme +15551234567", "[ContextMenuItemSms] Send SMS via Acme +15551234567", "[ContextMenuItemFax] Send fax via Acme +15551234567" },
                _Host.Execute("menu text").Replace("\r", "").Split('\n'));
            _Host.Execute("click ContextMenuItemCall");
            Assert.Equal("OutgoingCall +15551234567|", _F.Sent());
            _Host.Execute("click ContextMenuItemSms");
            Assert.Equal("OutgoingSms +15551234567|", _F.Sent());
            _Host.Execute("click ContextMenuItemFax");
            Assert.Equal("OutgoingFax +15551234567|", _F.Sent());

            // While the server is down the text menu is empty. The server is restarted and
            // relinked at the end so later tests find it linked.
            _F.Server.Stop();
            Assert.True(Helpers.WaitFor(() => _Host.Execute("menu text") == ""));
            _F.StartServer();
            Assert.True(Helpers.WaitFor(() => _Host.Execute("menu text").Contains("via Acme")));
        }

        [Fact]
        public void ContactMenusListThePhonesInOrder()
        {
            // Three phones in mixed formats. The menu lists them as Business, Mobile, Other, with
            // punctuation and spaces removed, e.g. "+1 (555) 222-3333" becomes +15552223333.
            _Host.Execute("contact Bob Builder;mobile=+1 (555) 222-3333;business=555 111 2222;other=555.999.0000");
            _Host.Execute("select Bob Builder");
            // Skip(5).Take(5) picks the SMS submenu: its header, the three numbered phone items
            // and the trailing Other entry.
            string[] menu = _Host.Execute("menu contact").Replace("\r", "").Split('\n');
            Assert.Equal(new[] { "[MenuContactSms] Send SMS via ", "  [MenuContactSms/itemContact1] Business 5551112222", "  [MenuContactSms/itemContact2] Mobile +15552223333",
                "  [MenuContactSms/itemContact3] Other 5559990000", "  [MenuContactSms/itemContactOtherCall] Other" }, menu.Skip(5).Take(5));
            _Host.Execute("click MenuContactSms/itemContact2");
            Assert.Equal("OutgoingSms +15552223333|", _F.Sent());
            // itemContact1 in the call menu is also the business number, so both submenus use the
            // same numbering.
            _Host.Execute("click MenuContactCall/itemContact1");
            Assert.Equal("OutgoingCall 5551112222|", _F.Sent());
        }

        [Fact]
        public void QueuedSmsAndFaxesBecomePostsOncePerGuid()
        {
            var guid = Guid.NewGuid();
            // The same Guid is queued twice, and the Single check below shows only one post
            // results.
            MessageQueueManager.AddItem(_F.Queue, "sms", new InSmsData { PhoneNumber = "5557001", Message = "queued hello", Guid = guid });
            MessageQueueManager.AddItem(_F.Queue, "sms", new InSmsData { PhoneNumber = "5557001", Message = "queued hello", Guid = guid });
            var fax = new InFaxData { SenderPhoneNumber = "5557002", Guid = Guid.NewGuid() };
            fax.Files.Add(new FileFaxData_String { Base64 = Convert.ToBase64String(new byte[] { 1, 2, 3 }), MimeType = "image/tiff" });
            MessageQueueManager.AddItem(_F.Queue, "fax", fax);

            // Waits until the queue folder is empty and the fax post shows its attachment, which
            // means both queued kinds have been turned into posts.
            Assert.True(Helpers.WaitFor(() => Directory.GetFiles(_F.Queue).Length == 0 && _Host.Execute("list Fax").Contains("attachment")));
            Assert.Single(_Host.Execute("list SMS").Split('\n'), l => l.Contains(Resources.ResourceText.SMSSubj + "5557001 | queued hello"));
            // The attachment is named fax_, digits, the sender number and .tif, with the three
            // bytes queued above.
            Assert.Matches(@"post: " + Resources.ResourceText.FAXSubj + @"5557002 \| \s+attachment: fax_\d+_5557002\.tif \(3 bytes\)", _Host.Execute("list Fax"));
            // The add-in's own posts are never sent as SMS.
            System.Threading.Thread.Sleep(500);
            Assert.Empty(_F.Commands);
        }

        [Fact]
        public void PostReplyInTheSmsFolderIsSentAsSms()
        {
            // The recipient is the subject after the SMS prefix. The quoted part from the "From:"
            // line on is cut, so the text sent is "hello" followed by two line breaks.
            _Host.Execute("post SMS " + Resources.ResourceText.SMSSubj + "5551234 | hello\\n\\nFrom: Bob\\nSent: today\\nearlier text");
            Assert.Equal("OutgoingSms 5551234|hello" + Environment.NewLine + Environment.NewLine, _F.Sent());
            // With no SMS prefix, the whole subject "no topic number" becomes the recipient.
            _Host.Execute("post SMS no topic number | just text");
            Assert.Equal("OutgoingSms no topic number|just text", _F.Sent());
        }
    }
}
