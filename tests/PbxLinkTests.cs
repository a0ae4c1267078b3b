/*
 * Drives PBXCommunicator, aliased Comm, against a Pbx started on a free port. The Pbx is
 * configured with fixed credentials, a brand, apps, SMS numbers and presence states. The tests
 * cover login, configuration, outgoing commands, pushed events, presence and reconnects. xUnit
 * builds a new instance for each test, so every test gets its own port, Pbx, Comm and state file,
 * and Dispose stops both ends afterwards. Every JSON request the Pbx receives is recorded in
 * _Requests, so tests can assert on the wire format. Pbx.HandleLine takes console-style lines that
 * push events to subscribers, and one test swaps in a bare WebSocketServer to feed replies that
 * are not valid.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Common;
using Newtonsoft.Json.Linq;
using PBXCommunicator;
using StandInPbx;
using Xunit;
using ZuluStorage;
using Comm = PBXCommunicator.PBXCommunicator;

namespace Tests
{
    /// <summary>
    /// PBXCommunicator against a running stand-in PBX, as the tray program drives it.
    /// </summary>
    public class PbxLinkTests : IDisposable
    {
        /// <summary>
        /// The initializers run once per test instance, so no two tests share a port or a state
        /// file.
        /// </summary>
        readonly int _Port = Helpers.FreePort();
        /// <summary>
        /// Not readonly, because StartPbx replaces it whenever a test restarts the Pbx.
        /// </summary>
        Pbx _Pbx;
        readonly Comm _Comm = new Comm();
        /// <summary>
        /// Holds each request as the Pbx parsed it, in arrival order.
        /// </summary>
        readonly ConcurrentQueue<JObject> _Requests = new ConcurrentQueue<JObject>();
        readonly string _StateFile = Path.Combine(Helpers.TempFolder(), "state.json");
        /// <summary>
        /// Handed to Comm on Start, which stores the last ping time in it.
        /// </summary>
        readonly StateStorage _State;

        public PbxLinkTests()
        {
            _State = new StateStorage(_StateFile);
            StartPbx();
        }

        void StartPbx()
        {
            // Each entry in --states is type:message, giving three presence states. The two --dids
            // values are expected to come back as Comm.SmsIds.
            _Pbx = new Pbx(Pbx.ParseArgs(new[] { "--port", _Port.ToString(), "--user", "alice", "--password", "secret", "--brand", "Acme",
                "--apps", "call,sms,fax", "--dids", "15550001,15550002", "--states", "available:Available,away:Away,dnd:Busy",
                "--name", "Alice A", "--email", "alice@example.com", "--phone", "100" }));
            // Subscribed before Start, so the first login request is recorded as well.
            _Pbx.Received += r => _Requests.Enqueue(r);
            Assert.True(_Pbx.Start());
        }

        public void Dispose()
        {
            _Comm.Stop();
            _Pbx.Stop();
        }

        void LogIn(string password = "secret")
        {
            // Start returns before login completes. Only with the right password does this wait
            // until the current presence, all three states and the SMS numbers have arrived, which
            // together mark a full login.
            _Comm.Start("ws://localhost:" + _Port, "alice", password, _State);
            if (password == "secret")
                Assert.True(Helpers.WaitFor(() => _Comm.CurrentPresenceState != null && _Comm.PresenceStates.Count == 3 && _Comm.SmsIds != null));
        }

        [Fact]
        public void LogsInAndReadsConfig()
        {
            LogIn();
            // The configuration received at login is read from Configuration.General rather than
            // from Comm.
            var cfg = Configuration.General.Get();
            Assert.Equal(PBXCommunicatorStatus.LoggedIn, _Comm.Status);
            Assert.Equal("Acme", cfg.Brand);
            Assert.True(cfg.EnabledCall && cfg.EnabledSms && cfg.EnabledFax);
            Assert.Equal(new[] { "Alice A", "alice@example.com", "100" }, new[] { cfg.MyName, cfg.MyEmail, cfg.MyPhone });
            Assert.Equal(new[] { "15550001", "15550002" }, _Comm.SmsIds);
            Assert.Equal("available", _Comm.CurrentPresenceState.Type);
            // Subscriptions go out after login and may still be in flight, so one for each of
            // call, sms, fax and presence is awaited.
            Assert.True(Helpers.WaitFor(() => new[] { "call", "sms", "fax", "presence" }.All(t => _Requests.Any(r => (string)r["command"] == "subscribe" && (string)r["type"] == t))));
        }

        [Fact]
        public void WrongPasswordNeverLogsIn()
        {
            LogIn("wrong");
            Assert.True(Helpers.WaitFor(() => _Requests.Any(r => (string)r["command"] == "login")));
            // A fixed half-second pause gives a rejected login time to take effect, after which
            // the status must still not be LoggedIn.
            System.Threading.Thread.Sleep(500);
            Assert.NotEqual(PBXCommunicatorStatus.LoggedIn, _Comm.Status);
        }

        [Fact]
        public void OutgoingCommandsReachThePbxAndReportItsAnswer()
        {
            LogIn();
            var results = new ConcurrentQueue<string>();
            _Comm.OutgoingCallSuccess += () => results.Enqueue("call ok");
            _Comm.OutgoingCallError += e => results.Enqueue("call error: " + e);
            _Comm.OutgoingSmsSuccess += () => results.Enqueue("sms ok");
            _Comm.OutgoingFaxSuccess += () => results.Enqueue("fax ok");

            // Two calls, one SMS and one fax run at the same time. Their answers can arrive in any
            // order, so the results are sorted before comparing.
            _Comm.OutgoingCall("+15551234");
            // The empty number is the one expected to produce the single Invalid number error.
            _Comm.OutgoingCall("");
            // A null sender makes Comm send from the first SMS number, as the from field check
            // below shows.
            _Comm.OutgoingSms(null, "5557777", "hello");
            // The fax file is given as a stream, and its bytes must reach the Pbx Base64-encoded
            // inside the push.
            _Comm.OutgoingFax("5558888", "Bob", "cover", "Alice A", "alice@example.com", "100",
                new[] { new FileFaxData_Stream { Stream = new MemoryStream(Encoding.ASCII.GetBytes("%PDF-1.4")), MimeType = "application/pdf" } });

            Assert.True(Helpers.WaitFor(() => results.Count == 4));
            Assert.Equal(new[] { "call error: Invalid number", "call ok", "fax ok", "sms ok" }, results.OrderBy(r => r));
            JObject sms = _Requests.Single(r => (string)r["command"] == "push" && (string)r["type"] == "sms");
            Assert.Equal("15550001", (string)sms["data"]["from"]);
            Assert.Equal("hello", (string)sms["data"]["body"]);
            JObject fax = _Requests.Single(r => (string)r["command"] == "push" && (string)r["type"] == "fax");
            Assert.Equal(Convert.ToBase64String(Encoding.ASCII.GetBytes("%PDF-1.4")), (string)fax["data"]["files"][0]["data"]);
            Assert.Equal("Bob", (string)fax["data"]["recipientname"]);
        }

        [Fact]
        public void SetPresenceStateChangesTheStateOnThePbx()
        {
            LogIn();
            _Comm.SetPresenceState("Away");
            Assert.True(Helpers.WaitFor(() => _Comm.CurrentPresenceState.Type == "away"));
            Assert.Equal("Away", _Comm.CurrentPresenceState.Message);
        }

        [Fact]
        public void PushedEventsRaiseIncomingEvents()
        {
            LogIn();
            var calls = new ConcurrentQueue<InCallData>();
            var sms = new ConcurrentQueue<string>();
            var faxes = new ConcurrentQueue<InFaxData>();
            _Comm.IncomingCall += c => calls.Enqueue(c);
            _Comm.IncomingSms += (n, t) => sms.Enqueue(n + ": " + t);
            _Comm.IncomingFax += f => faxes.Enqueue(f);
            string file = Path.Combine(Helpers.TempFolder(), "in.pdf");
            File.WriteAllText(file, "%PDF-fax");

            // HandleLine returns a status text, and one subscriber means this Comm's call
            // subscription is active. The URL contains an escaped space that must pass through
            // unchanged.
            Assert.Equal("call pushed to 1 subscriber(s)", _Pbx.HandleLine("call 5551234 Bob url http://crm.example/?q=a%20b"));
            // In the contact form the name is delivered in Url, with the type set to
            // OutlookContactId.
            _Pbx.HandleLine("call 5554321 Carol contact");
            _Pbx.HandleLine("sms 5559999 15550002 hi there");
            // The Pbx pushes the file's bytes as Base64 together with a MIME type, which the
            // checks below expect to be application/pdf for this .pdf file.
            _Pbx.HandleLine("fax 5556666 " + file);
            // An SMS sent to one of the PBX's own numbers comes back as an incoming one.
            _Comm.OutgoingSms("15550001", "15550002", "loop");

            Assert.True(Helpers.WaitFor(() => calls.Count == 2 && sms.Count == 2 && faxes.Count == 1));
            InCallData url = calls.Single(c => c.PhoneNumber == "5551234");
            Assert.Equal(new object[] { InCallType.Url, "http://crm.example/?q=a%20b", "Bob" }, new object[] { url.Type, url.Url, url.CallerId });
            InCallData contact = calls.Single(c => c.PhoneNumber == "5554321");
            Assert.Equal(new object[] { InCallType.OutlookContactId, "Carol" }, new object[] { contact.Type, contact.Url });
            // Each entry reads sender, colon, text. The looped SMS shows the first SMS number as
            // its sender.
            Assert.Equal(new[] { "15550001: loop", "5559999: hi there" }, sms.OrderBy(s => s));
            InFaxData fax = faxes.Single();
            Assert.Equal("5556666", fax.SenderPhoneNumber);
            Assert.Equal("%PDF-fax", Encoding.ASCII.GetString(Base64Converter.ConvertFromBase64(fax.Files[0].Base64)));
            Assert.Equal("application/pdf", fax.Files[0].MimeType);
        }

        [Fact]
        public void PushesAndSmsWithNoHandlerOrSenderLeaveTheLinkUp()
        {
            // Before login there are no SMS numbers to send from.
            new Comm().OutgoingSms(null, "5557777", "hello");
            LogIn();
            // Both pushes arrive while no incoming handler is attached; they must be dropped
            // without breaking the link.
            _Pbx.HandleLine("sms 5559999 15550002 nobody listens");
            _Pbx.HandleLine("call 5551234 Bob contact");
            // The reply comes after both pushes.
            _Comm.SetPresenceState("Away");
            // Waiting for this reply proves both earlier pushes were already handled, so the
            // handler attached next cannot receive them.
            Assert.True(Helpers.WaitFor(() => _Comm.CurrentPresenceState.Type == "away"));
            var calls = new ConcurrentQueue<InCallData>();
            _Comm.IncomingCall += c => calls.Enqueue(c);
            _Pbx.HandleLine("call 5554321 Carol contact");
            // Only the third call push counts, since the handler was attached after the first one.
            Assert.True(Helpers.WaitFor(() => calls.Count == 1));
            Assert.Equal("5554321", calls.Single().PhoneNumber);
        }

        [Fact]
        public void OnTimerRetriesAFirstConnectThatHung()
        {
            // The PBX's port takes the connection but never answers the handshake.
            _Pbx.Stop();
            // A plain TCP listener on the Pbx's port accepts the socket but never speaks, so the
            // first connect attempt hangs.
            var hung = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, _Port);
            hung.Start();
            var accepted = hung.AcceptSocketAsync();
            _Comm.Start("ws://localhost:" + _Port, "alice", "secret", _State);
            // Confirms that Comm reached the listener before the listener is stopped.
            Assert.True(accepted.Wait(5000));
            hung.Stop();
            // With the Pbx back on the port, each OnTimer call gets up to half a second, for at
            // most twenty tries, until Comm is logged in.
            StartPbx();
            for (int i = 0; i < 20 && _Comm.Status != PBXCommunicatorStatus.LoggedIn; i++)
            {
                _Comm.OnTimer();
                Helpers.WaitFor(() => _Comm.Status == PBXCommunicatorStatus.LoggedIn, 500);
            }
            Assert.Equal(PBXCommunicatorStatus.LoggedIn, _Comm.Status);
            // Closes the accepted socket, which was kept open throughout the retries.
            accepted.Result.Close();
        }

        [Fact]
        public void OnTimerPingsAndReconnectsWhenThePbxComesBack()
        {
            LogIn();
            // On a logged-in link OnTimer sends a ping and records LastPing in the shared
            // StateStorage.
            _Comm.OnTimer();
            var saved = new StateStorage(_StateFile);
            // The ping's time is kept in memory before the file is written.
            Assert.True(Helpers.WaitFor(() => { saved.Read(); return _State.State.LastPing > 0 && saved.State.LastPing == _State.State.LastPing; }));

            _Pbx.Stop();
            // Comm must notice the loss on its own, before any further OnTimer call.
            Assert.True(Helpers.WaitFor(() => _Comm.Status == PBXCommunicatorStatus.Disconnected));
            StartPbx();
            // Forty ticks of up to 500 ms each allow about twenty seconds to reconnect.
            for (int i = 0; i < 40 && _Comm.Status != PBXCommunicatorStatus.LoggedIn; i++)
            {
                _Comm.OnTimer();
                Helpers.WaitFor(() => _Comm.Status == PBXCommunicatorStatus.LoggedIn, 500);
            }
            Assert.Equal(PBXCommunicatorStatus.LoggedIn, _Comm.Status);
            // Exactly two logins: the first one and the one after the reconnect.
            Assert.Equal(2, _Requests.Count(r => (string)r["command"] == "login"));
        }
    
        [Fact]
        public void InvalidRepliesReportTheInvalidResponseError()
        {
            // A server of the test's own that logs in and answers each dial with a reply that is not valid.
            int port = Helpers.FreePort();
            // A SuperSocket server used directly; it accepts any login and builds each call reply
            // from the queue below.
            var server = new SuperSocket.WebSocket.WebSocketServer();
            // The three call replies, in order: a status that is not a boolean, a failure whose
            // message string cannot be parsed, and a failure whose message is an object holding
            // the text.
            var replies = new Queue<string>(new[] { "\"status\":\"yes\"", "\"status\":false,\"message\":\"{oops\"", "\"status\":false,\"message\":{\"message\":\"Busy\"}" });
            server.NewMessageReceived += (session, message) =>
            {
                JObject request = JObject.Parse(message);
                // Answering a login with an auth message is enough for Comm to reach LoggedIn.
                if ((string)request["command"] == "login")
                    session.Send("{\"type\":\"auth\"}");
                else if ((string)request["command"] == "push")
                    session.Send("{\"actionid\":\"" + (string)request["id"] + "\"," + ((string)request["type"] == "call" ? replies.Dequeue() : "\"status\":\"yes\"") + "}");
            };
            Assert.True(server.Setup(port) && server.Start());
            try
            {
                // A null StateStorage is passed, so no ping state is kept in this test.
                _Comm.Start("ws://localhost:" + port, "alice", "secret", null);
                Assert.True(Helpers.WaitFor(() => _Comm.Status == PBXCommunicatorStatus.LoggedIn));
                // With no OutgoingSmsError handler the invalid reply is dropped.
                _Comm.OutgoingSms("15550001", "5551234", "hi");
                var errors = new ConcurrentQueue<string>();
                _Comm.OutgoingCallError += e => errors.Enqueue(e);
                for (int i = 0; i < 3; i++)
                {
                    _Comm.OutgoingCall("5551234");
                    // Each call waits for its error before the next call is made, so the errors
                    // stay in reply order.
                    Assert.True(Helpers.WaitFor(() => errors.Count == i + 1));
                }
                // A status that is not a boolean yields the bare InvalidResponse text.
                Assert.Equal(Resources.ResourceText.InvalidResponse, errors.ElementAt(0));
                // A message string that cannot be parsed yields InvalidResponse followed by a
                // colon and further detail.
                Assert.StartsWith(Resources.ResourceText.InvalidResponse + ": ", errors.ElementAt(1));
                // A message object has its inner message reported unchanged.
                Assert.Equal("Busy", errors.ElementAt(2));
            }
            finally
            {
                server.Stop();
            }
        }
    }
}
