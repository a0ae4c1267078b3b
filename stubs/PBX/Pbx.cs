// Stand-in phone system (PBX): a WebSocket server on stubs/SuperSocket that speaks the protocol
// PBXCommunicator speaks (PBXCommunicator/src/PBXCommunicator), answering from its own state.
// Not the real PBX.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SuperSocket.WebSocket;

namespace StandInPbx
{
    public class Pbx
    {
        static readonly Regex NumberRegex = new Regex(@"^\+?[0-9]{3,}$");

        readonly Dictionary<string, string> _Options;
        readonly WebSocketServer _Server = new WebSocketServer();
        readonly HashSet<WebSocketSession> _LoggedIn = new HashSet<WebSocketSession>();
        // Subscriptions by type: the session and, for sms, the numbers it listens on.
        readonly Dictionary<string, Dictionary<WebSocketSession, HashSet<string>>> _Subscribers = new Dictionary<string, Dictionary<WebSocketSession, HashSet<string>>>();
        readonly List<PresenceState> _States;
        PresenceState _Current;

        /// <summary>
        /// Each request as it arrives, after it is printed.
        /// </summary>
        public event Action<JObject> Received;

        public Pbx(Dictionary<string, string> options)
        {
            _Options = options;
            int id = 1;
            _States = Option("states").Split(',').Where(s => s != "").Select(s => s.Split(':'))
                .Select(p => new PresenceState { Id = id++, Type = p[0], Message = p.Length > 1 ? p[1] : p[0] }).ToList();
            _Current = _States.FirstOrDefault() ?? new PresenceState { Type = "", Message = "" };
        }

        /// <summary>
        /// Arguments as "--name value" pairs.
        /// </summary>
        public static Dictionary<string, string> ParseArgs(string[] args)
        {
            var result = new Dictionary<string, string>();
            for (int i = 0; i + 1 < args.Length; i += 2)
                result[args[i].TrimStart('-')] = args[i + 1];
            return result;
        }

        public string Option(string name)
        {
            string value;
            return _Options.TryGetValue(name, out value) ? value : string.Empty;
        }

        public string[] Dids { get { return Option("dids").Split(',').Where(s => s != "").ToArray(); } }

        public bool Start()
        {
            _Server.NewMessageReceived += OnMessage;
            return _Server.Setup(int.Parse(Option("port"))) && _Server.Start();
        }

        public void Stop() { _Server.Stop(); }

        void OnMessage(WebSocketSession session, string message)
        {
            Console.WriteLine("< {0}", message.Length > 300 ? message.Substring(0, 300) + "..." : message);
            try
            {
                JObject request = JObject.Parse(message);
                if (Received != null)
                    Received(request);
                Handle(session, request);
            }
            catch (Exception ex)
            {
                Console.WriteLine("! {0}", ex.Message);
            }
        }

        void Handle(WebSocketSession session, JObject request)
        {
            string command = (string)request["command"];
            if (command == "login")
            {
                if ((string)request["data"]["username"] == Option("user") && (string)request["data"]["plaintext"] == Option("password"))
                {
                    lock (_LoggedIn) _LoggedIn.Add(session);
                    Send(session, new JObject { ["type"] = "auth" });
                }
                else
                {
                    Send(session, new JObject { ["response"] = "error", ["message"] = "Authentication failed" });
                }
                return;
            }
            var reply = new JObject { ["actionid"] = (string)request["id"] };
            bool loggedIn;
            lock (_LoggedIn) loggedIn = _LoggedIn.Contains(session);
            if (!loggedIn)
            {
                Fail(reply, "Not logged in");
                Send(session, reply);
                return;
            }
            string type = (string)request["type"];
            JToken data = request["data"];
            switch (command + " " + type)
            {
                case "pull config":
                    reply["brand"] = Option("brand");
                    reply["apps"] = new JArray(Option("apps").Split(',').Where(s => s != ""));
                    reply["user"] = JObject.FromObject(new PBXConfigUser { DisplayName = Option("name"), Email = Option("email"), Phone = Option("phone") });
                    break;
                case "pull smsdids":
                    reply["dids"] = new JArray(Dids);
                    break;
                case "pull presencestates":
                    reply["states"] = JArray.FromObject(_States);
                    break;
                case "pull presence":
                    reply["status"] = true;
                    reply["type"] = _Current.Type;
                    reply["presencemessage"] = _Current.Message;
                    break;
                case "push call":
                    Check(reply, (string)data["number"]);
                    break;
                case "push sms":
                    if (Check(reply, (string)data["to"]) && Dids.Contains((string)data["to"]))
                        PushSms((string)data["from"], (string)data["to"], (string)data["body"]);
                    break;
                case "push fax":
                    if (Check(reply, (string)data["to"]) && !((JArray)data["files"]).Any())
                        Fail(reply, "No files");
                    break;
                case "push presence":
                    PresenceState state = _States.FirstOrDefault(s => s.Id == (int)data["sid"]);
                    if (state == null)
                    {
                        Fail(reply, "Unknown state");
                        break;
                    }
                    _Current = state;
                    reply["status"] = true;
                    Push("presence", null, new JObject { ["type"] = state.Type, ["message"] = state.Message });
                    break;
                default:
                    if (command == "subscribe" || command == "unsubscribe")
                        Subscribe(session, command == "subscribe", type, data != null ? (string)data["did"] : null);
                    break;
            }
            Send(session, reply);
        }

        static bool Check(JObject reply, string number)
        {
            if (number == null || !NumberRegex.IsMatch(number))
                return Fail(reply, "Invalid number");
            reply["status"] = true;
            return true;
        }

        static bool Fail(JObject reply, string why)
        {
            reply["status"] = false;
            reply["message"] = new JObject { ["message"] = why };
            return false;
        }

        void Subscribe(WebSocketSession session, bool on, string type, string did)
        {
            lock (_Subscribers)
            {
                if (!_Subscribers.ContainsKey(type))
                    _Subscribers[type] = new Dictionary<WebSocketSession, HashSet<string>>();
                var subscribers = _Subscribers[type];
                if (!on)
                    subscribers.Remove(session);
                else if (!subscribers.ContainsKey(session))
                    subscribers[session] = new HashSet<string>();
                if (on && did != null)
                    subscribers[session].Add(did);
            }
        }

        /// <summary>
        /// Sends an event to the subscribers of its type (for sms, those listening on "to").
        /// </summary>
        int Push(string type, string to, JObject data)
        {
            List<WebSocketSession> sessions;
            lock (_Subscribers)
            {
                if (!_Subscribers.ContainsKey(type))
                    return 0;
                sessions = _Subscribers[type].Where(s => to == null || s.Value.Contains(to)).Select(s => s.Key).ToList();
            }
            foreach (var session in sessions)
                Send(session, new JObject { ["command"] = "subscription", ["type"] = type, ["data"] = data });
            return sessions.Count;
        }

        int PushSms(string from, string to, string text)
        {
            return Push("sms", to, new JObject { ["id"] = Guid.NewGuid().ToString("N"), ["from"] = from, ["body"] = text, ["timestamp"] = DateTime.UtcNow.ToString("o") });
        }

        static void Send(WebSocketSession session, JObject message)
        {
            session.Send(message.ToString(Formatting.None));
        }

        /// <summary>
        /// A typed line: "call NUMBER NAME [url URL | contact]", "sms FROM TO TEXT", "fax FROM FILE".
        /// Returns what it did, for the console.
        /// </summary>
        public string HandleLine(string line)
        {
            string[] words = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length >= 3 && words[0] == "call")
            {
                var data = new JObject
                {
                    ["action"] = "inbound",
                    ["callin"] = words[1],
                    ["from"] = new JObject { ["calleridname"] = words[2], ["calleridnum"] = words[1] },
                    ["to"] = Option("phone")
                };
                if (words.Length >= 5 && words[3] == "url")
                    data["callpop"] = new JObject { ["type"] = "url", ["url"] = Uri.EscapeDataString(words[4]) };
                else if (words.Length >= 4 && words[3] == "contact")
                    data["callpop"] = new JObject { ["type"] = "contact" };
                return string.Format("call pushed to {0} subscriber(s)", Push("call", null, data));
            }
            if (words.Length >= 4 && words[0] == "sms")
            {
                if (!Dids.Contains(words[2]))
                    return "sms: " + words[2] + " is not one of my numbers";
                return string.Format("sms pushed to {0} subscriber(s)", PushSms(words[1], words[2], string.Join(" ", words.Skip(3))));
            }
            if (words.Length >= 3 && words[0] == "fax")
            {
                string file = string.Join(" ", words.Skip(2));
                var data = new JObject
                {
                    ["callid"] = words[1] + " (" + words[1] + ")",
                    ["files"] = new JArray(new JObject { ["data"] = Convert.ToBase64String(File.ReadAllBytes(file)), ["mime"] = MIMEAssistant.GetMIMEType(file) })
                };
                return string.Format("fax pushed to {0} subscriber(s)", Push("fax", null, data));
            }
            return "usage: call NUMBER NAME [url URL | contact] | sms FROM TO TEXT | fax FROM FILE | quit";
        }
    }

    static class Program
    {
        static int Main(string[] args)
        {
            var pbx = new Pbx(Pbx.ParseArgs(args));
            if (!pbx.Start())
            {
                Console.WriteLine("cannot listen on port {0}", pbx.Option("port"));
                return 1;
            }
            Console.WriteLine("stand-in PBX listening on port {0}", pbx.Option("port"));
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                if (line.Trim() != "")
                    Console.WriteLine(pbx.HandleLine(line));
            }
            if (line == null)
                System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            pbx.Stop();
            return 0;
        }
    }
}
