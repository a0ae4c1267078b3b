/*
 * Tests the link between AppIntServer and AppIntClient, along with the file queue, the phone
 * number finder and the MIME helpers. Each test uses its own free port or temp folder. Server
 * tests register handlers in CommandHandlers, keyed by command name, before calling Start. A
 * client then sends JSON-serialized IntCommandFromClient objects and collects the raw replies in a
 * ConcurrentQueue filled from its receive callback. Replies are IntMessageFromServer envelopes
 * whose Data is itself a JSON string, so each reply is deserialized twice. Asynchronous results
 * are awaited through Helpers.WaitFor conditions.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using Common;
using IntegrationClient;
using IntegrationServer;
using Newtonsoft.Json;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The link between the tray program (AppIntServer) and the add-in (AppIntClient), the queue
    /// folder and the phone finder.
    /// </summary>
    public class LinkTests
    {
        /// <summary>
        /// Starts a client whose incoming messages are appended to the given queue, and fails the
        /// test unless Opened becomes true. The callback is set before Start so that it is already
        /// in place for the first message.
        /// </summary>
        static AppIntClient Connect(int port, ConcurrentQueue<string> received)
        {
            var client = new AppIntClient();
            client.OnMessageReceived = m => received.Enqueue(m);
            client.Start(port);
            Assert.True(Helpers.WaitFor(() => client.Opened));
            return client;
        }

        [Fact]
        public void RequestsReachTheirHandlersAndAnswersReachTheClient()
        {
            int port = Helpers.FreePort();
            var server = new AppIntServer();
            var commands = new ConcurrentQueue<IntCommandFromClient>();
            // The Config handler answers only the session it was given. EnableSms is left at its
            // default, so the check below expects it to arrive as false.
            server.CommandHandlers[IntCommandName.Config] = (c, session) =>
                server.Send(IntCommandName.Config, new ConfigData { Brand = "Acme", EnableCall = true, EnableFax = true }, session);
            // The three outgoing commands share one handler that only records the parsed command,
            // so field mapping can be checked without any dialing.
            foreach (string name in new[] { IntCommandName.OutgoingCall, IntCommandName.OutgoingSms, IntCommandName.OutgoingFax })
                server.CommandHandlers[name] = (c, session) => commands.Enqueue(c);
            // Start reports failure by returning false, as the reconnect test shows for a port
            // that is already taken.
            Assert.True(server.Start(port));
            try
            {
                var received = new ConcurrentQueue<string>();
                var client = new AppIntClient();
                bool opened = false;
                // The Config request is sent from OnOpen, so the one expected reply also proves
                // that the open callback ran. That is why opened is checked only after the reply
                // arrives.
                client.OnOpen = () => { opened = true; client.Send(JsonConvert.SerializeObject(new IntCommandFromClient { CommandName = IntCommandName.Config })); };
                client.OnMessageReceived = m => received.Enqueue(m);
                client.Start(port);

                Assert.True(Helpers.WaitFor(() => received.Count == 1));
                Assert.True(opened);
                // The envelope gives CommandName, and its Data string holds a second JSON
                // document, the ConfigData.
                var answer = JsonConvert.DeserializeObject<IntMessageFromServer>(received.Single());
                var config = JsonConvert.DeserializeObject<ConfigData>(answer.Data);
                // The values are checked in this order: command name, brand, EnableCall true,
                // EnableSms false by default, EnableFax true.
                Assert.Equal(new object[] { IntCommandName.Config, "Acme", true, false, true }, new object[] { answer.CommandName, config.Brand, config.EnableCall, config.EnableSms, config.EnableFax });

                // Unknown and malformed messages are dropped; the link stays open.
                Assert.True(client.Send("{\"CommandName\":\"Nothing\"}"));
                // A true result only means the text went out. That the server dropped it is shown
                // by the recorded command count stopping at three.
                Assert.True(client.Send("not json"));
                Assert.True(client.Send(JsonConvert.SerializeObject(new IntCommandFromClient { CommandName = IntCommandName.OutgoingCall, RecipientPhoneNumber = "5551234" })));
                Assert.True(client.Send(JsonConvert.SerializeObject(new IntCommandFromClient { CommandName = IntCommandName.OutgoingSms, RecipientPhoneNumber = "5552222", Text = "hi" })));
                Assert.True(client.Send(JsonConvert.SerializeObject(new IntCommandFromClient { CommandName = IntCommandName.OutgoingFax, RecipientPhoneNumber = "5553333", RecipientName = "Bob" })));
                Assert.True(Helpers.WaitFor(() => commands.Count == 3));
                // Unset fields format as empty strings between the spaces. So the call line ends
                // in two spaces (no name, no text) and the fax line in one (no text).
                Assert.Equal(new[] { "OutgoingCall 5551234  ", "OutgoingSms 5552222  hi", "OutgoingFax 5553333 Bob " },
                    commands.Select(c => string.Format("{0} {1} {2} {3}", c.CommandName, c.RecipientPhoneNumber, c.RecipientName, c.Text)));
                // The unknown and unparsable messages did not close the link.
                Assert.True(client.Opened);

                // With no session the answer goes to every client.
                var received2 = new ConcurrentQueue<string>();
                var client2 = Connect(port, received2);
                // A null session is the broadcast case: the first client's queue goes from one
                // message to two, and the second client's from zero to one.
                server.Send(IntCommandName.Config, new ConfigData { Brand = "All" }, null);
                Assert.True(Helpers.WaitFor(() => received.Count == 2 && received2.Count == 1));
                client.Stop();
                client2.Stop();
            }
            finally
            {
                // Stopping in finally frees the port even when an assertion above fails.
                server.Stop();
            }
        }

        [Fact]
        public void ClientReconnectsOnceTheServerIsBack()
        {
            int port = Helpers.FreePort();
            var server = new AppIntServer();
            Assert.True(server.Start(port));
            var client = Connect(port, new ConcurrentQueue<string>());
            // Stopping the server must drop the client, after which Send returns false.
            server.Stop();
            Assert.True(Helpers.WaitFor(() => !client.Opened));
            Assert.False(client.Send("{}"));
            // Start is called while nothing listens on the port; the test only needs this call to
            // return.
            client.Start(port);

            server = new AppIntServer();
            Assert.True(server.Start(port));
            // A second server cannot take the same port.
            Assert.False(new AppIntServer().Start(port));
            // Each poll repeats Start, so the test does not depend on the client retrying by
            // itself.
            Assert.True(Helpers.WaitFor(() => { client.Start(port); return client.Opened; }));
            Assert.True(client.Send("{}"));
            client.Stop();
            server.Stop();
        }

        [Fact]
        public void QueueReturnsTheOldestItemOfEachTypeOnly()
        {
            // The later File.WriteAllText needs this folder, so the first AddItem has to create
            // it.
            string folder = Path.Combine(Helpers.TempFolder(), "queue");
            MessageQueueManager.AddItem(folder, "sms", new InSmsData { PhoneNumber = "5551", Message = "first", Guid = Guid.NewGuid() });
            var fax = new InFaxData { SenderPhoneNumber = "5553", Guid = Guid.NewGuid() };
            fax.Files.Add(new FileFaxData_String { Base64 = "JVBERg==", MimeType = "application/pdf" });
            MessageQueueManager.AddItem(folder, "fax", fax);
            // This SMS has no Guid and is added after the fax. It still comes back second among
            // SMS items, because items are read per type name, oldest first.
            MessageQueueManager.AddItem(folder, "sms", new InSmsData { PhoneNumber = "5552", Message = "second" });
            // A temporary fax file of the add-in in the same folder is never an item.
            File.WriteAllText(Path.Combine(folder, "fax_1_5553.pdf"), "%PDF");

            string file;
            // The caller deletes the returned file to move on to the next item of that type.
            Assert.Equal("first", MessageQueueManager.CheckReadItem<InSmsData>(folder, "sms", out file).Message);
            File.Delete(file);
            Assert.Equal("second", MessageQueueManager.CheckReadItem<InSmsData>(folder, "sms", out file).Message);
            File.Delete(file);
            // With no SMS items left the result is null, even though a fax item and a PDF file
            // remain in the folder.
            Assert.Null(MessageQueueManager.CheckReadItem<InSmsData>(folder, "sms", out file));

            InFaxData read = MessageQueueManager.CheckReadItem<InFaxData>(folder, "fax", out file);
            // FileCount is 1 for the single attached file, and the Base64 content comes back
            // unchanged.
            Assert.Equal(new object[] { "5553", fax.Guid, 1, "JVBERg==" }, new object[] { read.SenderPhoneNumber, read.Guid, read.FileCount, read.Files[0].Base64 });
            File.Delete(file);
            Assert.Null(MessageQueueManager.CheckReadItem<InFaxData>(folder, "fax", out file));
            // A folder that does not exist yields null.
            Assert.Null(MessageQueueManager.CheckReadItem<InFaxData>(Path.Combine(folder, "missing"), "fax", out file));
        }

        [Fact]
        public void PhoneFinderFindsAndNormalizesNumbers()
        {
            // The text holds two phone numbers and a short room number that must not be picked up.
            var phones = PhoneFinder.FindPhones("call me on +1 (555) 123-4567 or 555 765 4321 tomorrow, room 12");
            Assert.Equal(new[] { "+1 (555) 123-4567", "555 765 4321" }, phones.Values.Select(p => p.PhoneNumber));
            // Keys are start offsets in the text. The prefix before the first number is 11
            // characters long, so that number starts at 11.
            Assert.Equal(11, phones.Keys[0]);
            // Normalizing keeps the leading plus and the digits, and drops spaces, brackets and
            // dashes.
            Assert.Equal("+15551234567", PhoneFinder.NormalizePhone(phones.Values[0].PhoneNumber));
            Assert.Equal(PhoneFinder.NormalizePhone("+1-555-123-4567"), PhoneFinder.NormalizePhone("+1 (555) 123 4567"));
            // Null input gives an empty string from NormalizePhone and an empty result from
            // FindPhones.
            Assert.Equal("", PhoneFinder.NormalizePhone(null));
            Assert.Empty(PhoneFinder.FindPhones(null));
        }

        [Fact]
        public void MimeTypesOfFaxFiles()
        {
            // The lookup ignores the case of the extension, as the upper-case TIFF path shows.
            Assert.Equal("image/tiff", MIMEAssistant.GetMIMEType(@"C:\faxes\scan.TIFF"));
            // image/tiff maps back to the three-letter tif extension.
            Assert.Equal("tif", MIMEAssistant.GetFileExt("image/tiff"));
            Assert.Equal("pdf", MIMEAssistant.GetFileExt(MIMEAssistant.GetMIMEType("a.pdf")));
        }
    }
}
