/*
 * Keeps one authenticated WebSocket session with a PBX server and turns its JSON traffic into .NET
 * events for calls, SMS, faxes and presence. Each outgoing command gets a random action ID and a
 * one-shot reply handler, and subscribe commands also store a push handler under their type;
 * OnMessageReceived routes each incoming message to one of these by its fields. Start connects,
 * the socket's open triggers a login, and the auth reply runs OnLogin, which reads the server
 * config and then subscribes to the enabled feeds. OnTimer must be called periodically to
 * reconnect, ping and drop silent links, and handlers and events run on the socket's thread.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Net;
using System.Threading;
using System.IO;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Common;
using ZuluStorage;

namespace PBXCommunicator
{
    public class PBXCommunicator
    {
        /// <summary>
        /// Instance returned by Get and created on its first call; the constructor is public, so
        /// other instances can also exist.
        /// </summary>
        private static PBXCommunicator _Communicator;

        #region Subclasses
        public delegate void OnResultSuccess();
        public delegate void OnResultError(string errorText);

        public delegate void OnIncomingCall(InCallData inCallData);
        public delegate void OnIncomingSms(string number, string text);
        public delegate void OnIncomingFax(InFaxData inFaxData);
        private delegate void OnSmsIds(IEnumerable<string> smsIds);
        public delegate void OnGetPresenceStates(IEnumerable<string> states);

        /// <summary>
        /// Push handler for one subscription type; Type repeats the dictionary key so Unsubscribe
        /// can match on it while iterating the entries.
        /// </summary>
        private class Subscription
        {
            public FuncCallback Callback { get; set; }
            public string Type { get; set; }
        }

        /// <summary>
        /// ConnectSocketClient replaces this with a fresh client on every connect attempt.
        /// </summary>
        private PBXSocketClient _SocketClient = new PBXSocketClient();
        private delegate void FuncCallback(IDictionary<string, object> resultDic);

        /// <summary>
        /// One-shot reply handlers keyed by the action ID sent with each command; an entry is
        /// removed as soon as its reply is handled, or when a new link opens. Both dictionaries are
        /// used from the caller's and the socket's threads, under a lock on this one.
        /// </summary>
        private Dictionary<string, FuncCallback> _ActionCallbacks = new Dictionary<string, PBXCommunicator.FuncCallback>();
        /// <summary>
        /// Push handlers keyed by subscription type; a later subscribe of the same type replaces
        /// the handler. Entries survive reconnects and are removed only when an unsubscribe reply
        /// arrives.
        /// </summary>
        private Dictionary<string, Subscription> _Subscriptions = new Dictionary<string, PBXCommunicator.Subscription>();
        /// <summary>
        /// Used only inside SendTypedCommand's lock, so calls from the socket thread and the
        /// caller's thread never overlap on this generator, which is not thread-safe.
        /// </summary>
        private Random _Random = new Random();
        /// <summary>
        /// Starts unset; DisconnectSocketClient resets it before closing and OnClose sets it, which
        /// lets Stop wait for the close to finish.
        /// </summary>
        private ManualResetEvent _DisconnectEvent = new ManualResetEvent(false);

        #endregion

        #region Exported

        /// <summary>
        /// Written from both the caller's thread and the socket thread; OnTimer decides what to do
        /// from it.
        /// </summary>
        public PBXCommunicatorStatus Status { get; private set; }
        public PresenceState CurrentPresenceState { get; private set; }
        /// <summary>
        /// Stays null until OnLogin's dids reply arrives with SMS enabled.
        /// </summary>
        public List<string> SmsIds { get; private set; }
        /// <summary>
        /// Starts empty and is replaced by the server's list after login; SetPresenceState can only
        /// choose states found here.
        /// </summary>
        public List<PresenceState> PresenceStates { get; private set; }

        public event OnIncomingCall IncomingCall;
        public event OnIncomingSms IncomingSms;
        public event OnIncomingFax IncomingFax;
        public event OnResultSuccess OutgoingCallSuccess;
        public event OnResultSuccess OutgoingSmsSuccess;
        public event OnResultSuccess OutgoingFaxSuccess;
        public event OnResultError OutgoingCallError;
        public event OnResultError OutgoingSmsError;
        public event OnResultError OutgoingFaxError;
        public event OnResultError SetStateError;
        public event OnResultError GetPresenceStatesError;

        public static PBXCommunicator Get()
        {
            if (_Communicator == null)
            {
                _Communicator = new PBXCommunicator();
            }
            return _Communicator;
        }

        public PBXCommunicator()
        {
            PresenceStates = new List<PresenceState>();
            Status = PBXCommunicatorStatus.Starting;
        }

        /// <summary>
        /// Stores the credentials and storage for every later login and starts the first connect.
        /// stateStorage may be null, which skips saving ping times and sending LastConnected. A
        /// failed connect is logged and Status stays Starting, so OnTimer retries.
        /// </summary>
        public void Start(string serverUrl, string userName, string password, StateStorage stateStorage)
        {
            try
            {
                Logger.Info("Connecting PBX...");
                UserName = userName;
                Password = password;
                _ServerUrl = serverUrl;
                _StateStorage = stateStorage;

                if (stateStorage != null) stateStorage.Read();

                // Accepts a server certificate only when the platform reports no policy errors;
                // the handler is added to the process-wide list on each Start.
                ServicePointManager.ServerCertificateValidationCallback += (sender, cert, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;

                ConnectSocketClient();

            }
            catch (Exception error)
            {
                Logger.ErrorFormat("Error starting webSocket client: {0}", error.Message);
            }
        }

        /// <summary>
        /// Does nothing once Status is Stopped.
        /// </summary>
        public void Stop()
        {
            try
            {
                if (Status != PBXCommunicatorStatus.Stopped)
                {
                    Status = PBXCommunicatorStatus.Stopping;

                    // Each call sends one unsubscribe per stored subscription of the matching
                    // type; replies that arrive before the socket closes remove those entries.
                    Unsubscribe(new PBXCommand_UnsubscribeCall());
                    Unsubscribe(new PBXCommand_UnsubscribeSms());
                    Unsubscribe(new PBXCommand_UnsubscribeFax());
                    Unsubscribe(new PBXCommand_UnsubscribePresenceStates());

                    // Closes only a connected socket, resetting _DisconnectEvent first; the wait
                    // that follows ends when OnClose sets the event or after 2000 ms, whichever
                    // comes first.
                    DisconnectSocketClient();

                    //wait socket to be closed:
                    _DisconnectEvent.WaitOne(2000);

                    // Set after the wait so that the Disconnected status written by a timely
                    // OnClose is overwritten and OnTimer does not reconnect.
                    Status = PBXCommunicatorStatus.Stopped;
                }
            }
            catch (Exception error)
            {
                Logger.ErrorFormat("Error stopping webSocket client: {0}", error.Message);
            }
        }

        /// <summary>
        /// Meant to be called on a regular interval. When disconnected, or still starting after a
        /// first connect that failed, it reconnects. When
        /// connected it sends a ping, stores the ping time on success, and drops the link if
        /// nothing has arrived for longer than DisconnectTimeout ms.
        /// </summary>
        public void OnTimer()
        {
            Configuration.General cfg = Configuration.General.Get();

            switch (Status)
            {
                // There is no case for Connecting, Stopping or Stopped, so a tick leaves those
                // states alone.
                case PBXCommunicatorStatus.Starting:
                case PBXCommunicatorStatus.Disconnected:
                    ConnectSocketClient();
                    break;
                case PBXCommunicatorStatus.Connected:
                case PBXCommunicatorStatus.LoggedIn:
                    // A reply shows the link is alive. It moves _LastDataReceived forward in
                    // OnMessageReceived and stores the ping time as a Unix timestamp, which Login
                    // later sends as LastConnected.
                    SendTypedCommand(new PBXCommand_Ping(), (d) =>
                    {
                        if (_StateStorage != null)
                        {
                            _StateStorage.State.LastPing = SavedState.DateTimeToUnixTimestamp(DateTime.UtcNow);
                            _StateStorage.Write();
                        }
                    });
                    // Example: with DisconnectTimeout 30000 and the last message 45000 ms ago,
                    // timeout is 45000, so the link is closed; OnClose then sets Disconnected and
                    // the next tick reconnects.
                    int timeout = (int)(DateTime.Now - _LastDataReceived).TotalMilliseconds;
                    if (timeout > cfg.DisconnectTimeout) 
                    {
                        Logger.InfoFormat("Client timeout disconnect, timeout is {0} ms", timeout);
                        DisconnectSocketClient();
                    }
                    break;
            }
        }

        /// <summary>
        /// Success or failure arrives later through OutgoingCallSuccess or OutgoingCallError,
        /// raised on the socket thread.
        /// </summary>
        public void OutgoingCall(string number)
        {
            SendTypedCommand(new PBXCommand_Dial(number), (resultDic) =>
            {
                CheckCommandResult(resultDic, OutgoingCallSuccess, OutgoingCallError);
            });
        }

        public void OutgoingSms(string from, string number, string text)
        {
            // With no sender given, the first SMS number from login is used. SmsIds is set only
            // after login with SMS enabled; before that the SMS goes out with no sender.
            if (string.IsNullOrEmpty(from) && SmsIds != null && SmsIds.Count > 0)
                from = SmsIds[0];
            SendTypedCommand(new PBXCommand_SendSms(from, number, text), (resultDic) =>
            {
                CheckCommandResult(resultDic, OutgoingSmsSuccess, OutgoingSmsError);
            });
        }

        /// <summary>
        /// Every stream is converted to Base64 text on the caller's thread before the command is
        /// sent.
        /// </summary>
        public void OutgoingFax(string number, string recipientName, string message, string myName, string myEmail, string myTelephone, IEnumerable<FileFaxData_Stream> filesData)
        {
            List<PBXCommand_SendFax.FileData> files = new List<PBXCommand_SendFax.FileData>();
            foreach (FileFaxData_Stream data in filesData)
            {
                files.Add(new PBXCommand_SendFax.FileData
                {
                    Data = Base64Converter.ConvertToBase64(data.Stream),
                    MimeType = data.MimeType
                });
            }

            SendTypedCommand(new PBXCommand_SendFax(number, recipientName, message, myName, myTelephone, myEmail, files), (resultDic) =>
            {
                CheckCommandResult(resultDic, OutgoingFaxSuccess, OutgoingFaxError);
            });
        }

        /// <summary>
        /// Matches stateType case-insensitively against each Type in PresenceStates and sends the
        /// Id of the first match. With no match, or before the list has arrived, nothing is sent
        /// and no error is raised. On success the current state is read back from the server.
        /// </summary>
        public void SetPresenceState(string stateType)
        {
            foreach (PresenceState state in PresenceStates)
            {
                if (string.Compare(state.Type, stateType, true) == 0)
                {
                    SendTypedCommand(new PBXCommand_SetPresenceState(state.Id), (resultDic) =>
                        {
                            CheckCommandResult(resultDic, () =>
                            {
                                //verify state is changed
                                GetCurrentPresenceState();
                            }, SetStateError);
                        });
                    break;

                }
            }
        }
        #endregion

        #region Private

        private string UserName { get; set; }
        private string Password { get; set; }

        private ILog Logger { get { return LogManager.GetLogger(typeof(PBXCommunicator)); } }

        #region client events

        /// <summary>
        /// Runs on the socket thread when the link opens. Restarting the timeout clock here keeps
        /// OnTimer from dropping a fresh link before its first message.
        /// </summary>
        private void OnOpen()
        {
            Status = PBXCommunicatorStatus.Connected;
            _LastDataReceived = DateTime.Now;
            // No reply comes for a command sent before this link opened.
            lock (_ActionCallbacks) _ActionCallbacks.Clear();
            Login();
        }

        /// <summary>
        /// Send failures reported by PBXSocketClient.Send also end up here.
        /// </summary>
        private void OnError(string errorText)
        {
            //reconnect timer will reconnect it
            DisconnectSocketClient();
        }

        /// <summary>
        /// Disconnected lets OnTimer reconnect; setting the event releases a Stop that is waiting.
        /// </summary>
        private void OnClose()
        {
            Status = PBXCommunicatorStatus.Disconnected;
            _DisconnectEvent.Set();
        }

        /// <summary>
        /// Json.NET turns the message's top-level values into strings, bools, numbers or
        /// JArray/JObject, and the type checks below rely on that. An auth reply goes to OnLogin.
        /// Otherwise a subscription push or a reply carrying an action ID goes to its handler, and
        /// anything else is logged.
        /// </summary>
        private void OnMessageReceived(string str)
        {
            // Every message, even one nobody handles, counts as activity for OnTimer's timeout
            // check.
            _LastDataReceived = DateTime.Now;
            var jsonSerializer = JsonSerializer.Create();
            using (JsonTextReader reader = new JsonTextReader(new StringReader(str)))
            {
                Dictionary<string, Object> dataDictionary = jsonSerializer.Deserialize<Dictionary<string, Object>>(reader);
                bool found = false;

                if (dataDictionary.ContainsKey("type") && dataDictionary["type"].GetType() == typeof(string) && dataDictionary["type"].ToString() == "auth")
                {
                    Logger.Info("PBX Logged In");
                    found = true;
                    OnLogin();
                }
                if (!found)
                {
                    // && binds tighter than ||, so a message matches when command is
                    // "subscription" and a type is present, or when a "subscription" key is
                    // present. Example: {"command":"subscription","type":"sms",...} is looked up
                    // under "sms".
                    if (dataDictionary.ContainsKey("command") && dataDictionary["command"].ToString() == "subscription" && dataDictionary.ContainsKey("type") ||
                        dataDictionary.ContainsKey("subscription"))
                    {
                        string subscriptionType = dataDictionary.ContainsKey("type") ? dataDictionary["type"].ToString()
                            : dataDictionary.ContainsKey("subscription") ? dataDictionary["subscription"].ToString() : string.Empty;
                        // Handlers run while this lock is held. When they send further commands,
                        // SendTypedCommand takes the same lock again on this thread, which Monitor
                        // allows.
                        lock (_ActionCallbacks)
                        {
                            if (_Subscriptions.ContainsKey(subscriptionType))
                            {
                                _Subscriptions[subscriptionType].Callback.Invoke(dataDictionary);
                            }
                            else
                            {
                                Logger.ErrorFormat("PBX no subscription callback: {0}", str);
                            }
                        }
                        found = true;
                    }
                    else if (dataDictionary.ContainsKey("actionid") && dataDictionary["actionid"].GetType() == typeof(string))
                    {
                        // The ID must arrive as a JSON string; a numeric actionid is read as a
                        // number, fails the type check above and is logged as unrecognized.
                        string actionId = dataDictionary["actionid"].ToString();
                        lock (_ActionCallbacks)
                        {
                            if (_ActionCallbacks.ContainsKey(actionId))
                            {
                                // One-shot: the entry is removed after its handler runs, so a
                                // second reply with this ID is only logged.
                                _ActionCallbacks[actionId].Invoke(dataDictionary);
                                _ActionCallbacks.Remove(actionId);
                            }
                            else
                            {
                                Logger.ErrorFormat("PBX no action callback: {0}", str);
                            }
                        }
                        found = true;
                    }
                }

                if (!found)
                {
                    Logger.ErrorFormat("PBX unrecognized message: {0}", str);
                }
            }
        }
        #endregion

        #region client helpers

        /// <summary>
        /// Sent without an action ID through SendCommand, so OnMessageReceived recognizes its reply
        /// by "type":"auth" rather than through a callback. LastConnected carries the last stored
        /// ping time when state storage is in use.
        /// </summary>
        private void Login()
        {
            PBXCommand_Login login = new PBXCommand_Login();
            login.Data.UserName = UserName;
            login.Data.Password = Password;
            if(_StateStorage != null)
                login.Data.LastConnected = _StateStorage.State.LastPing;
            SendCommand(login);
        }

        private void OnLogin() // called in OnMessageReceived - not in the main thread!
        {
            Configuration.General cfg = Configuration.General.Get();

            Status = PBXCommunicatorStatus.LoggedIn;

            // The config reply decides which feeds are subscribed. Everything below runs only
            // after it arrives, and the later requests are sent without waiting for one another's
            // replies.
            SendTypedCommand(new PBXCommand_Config(), (dc) => // called in OnMessageReceived - not in the main thread!
                {
                    cfg.Brand = dc["brand"].ToString();
                    // apps arrives as a JSON array, so its text is parsed again into strings.
                    // Example: ["call","sms"] enables calls and SMS and disables faxes.
                    string appsString = dc["apps"].ToString();
                    var jsonSerializer = JsonSerializer.Create();
                    using (JsonTextReader reader = new JsonTextReader(new StringReader(appsString)))
                    {
                        List<string> apps = jsonSerializer.Deserialize<List<string>>(reader);
                        cfg.EnabledCall = apps.Contains("call");
                        cfg.EnabledSms = apps.Contains("sms");
                        cfg.EnabledFax = apps.Contains("fax");
                    }

                    // A null user leaves MyName, MyEmail and MyPhone as they were.
                    if (dc["user"] != null)
                    {
                        PBXConfigUser jUser = JsonConvert.DeserializeObject<PBXConfigUser>(dc["user"].ToString());
                        if (jUser != null)
                        {
                            cfg.MyName = jUser.DisplayName;
                            cfg.MyEmail = jUser.Email;
                            cfg.MyPhone = jUser.Phone;
                        }
                    }

                    // The reply's dids array becomes the list of SMS numbers; any other shape
                    // leaves SmsIds unchanged and subscribes no SMS feed.
                    SendTypedCommand(new PBXCommand_SmsGetAllDids(), (dicResult) =>
                    {
                        if (dicResult.ContainsKey("dids") && dicResult["dids"].GetType() == typeof(JArray))
                        {
                            List<string> smsIds = new List<string>();
                            foreach (JToken did in (dicResult["dids"] as JArray))
                            {
                                smsIds.Add(did.ToString());
                            }

                            Logger.InfoFormat("Received SMS DIDS: {0}", string.Join(",", smsIds));

                            if (cfg.EnabledSms)
                            {
                                foreach (string id in smsIds)
                                {
                                    // Every entry's subscription is stored under the same "sms"
                                    // key, so one push handler serves them all, and each later
                                    // subscribe replaces it with an equivalent handler.
                                    SendTypedCommand(new PBXCommand_SubscribeSms(id), (d) =>
                                    {
                                        //NOP
                                    }, "sms", (dicResult2) =>
                                    {
                                        // The data field is itself JSON text; its From and Body
                                        // become the event's arguments.
                                        string dataString = dicResult2["data"].ToString();
                                        var smsSerializer = JsonSerializer.Create();
                                        using (JsonTextReader smsReader = new JsonTextReader(new StringReader(dataString)))
                                        {

                                            PBXInData_Sms data = smsSerializer.Deserialize<PBXInData_Sms>(smsReader);
                                            // A push that arrives before anyone has subscribed is
                                            // dropped.
                                            if (IncomingSms != null)
                                                IncomingSms(data.From, data.Body);
                                        }
                                    });
                                }
                                // Assigned only after all subscribes are sent; while SMS is
                                // disabled, SmsIds keeps its previous value.
                                SmsIds = smsIds;
                            }
                        }
                    });

                    // The call, fax and presence subscriptions go out right after the dids
                    // request, without waiting for its reply.
                    if (cfg.EnabledCall)
                    {
                        SendTypedCommand(new PBXCommand_SubscribeCall(), (d) =>
                        {
                            //NOP
                        }, "call", (dic) =>
                        {
                            // A missing From gives an empty phone number and caller ID.
                            PBXInData_Call data = JsonConvert.DeserializeObject<PBXInData_Call>(dic["data"].ToString());
                            InCallData inData = new InCallData
                            {
                                Action = data.Action,
                                PhoneNumber = data.From != null ? data.From.CallerIdNum : string.Empty,
                                CallerId = data.From != null ? data.From.CallerIdName : string.Empty,
                            };
                            // Without a CallPop, Type and Url keep InCallData's defaults.
                            if (data.CallPop != null)
                            {
                                if (string.Compare(data.CallPop.Type, "url", true) == 0)
                                {
                                    inData.Type = InCallType.Url;
                                    // The URL is percent-decoded, for example "a%20b" becomes "a
                                    // b".
                                    inData.Url = Uri.UnescapeDataString(data.CallPop.Url);
                                }
                                else if (string.Compare(data.CallPop.Type, "contact", true) == 0)
                                {
                                    // For a contact popup, Url carries the caller ID name instead
                                    // of an address.
                                    inData.Type = InCallType.ContactPopup;
                                    inData.Url = data.From != null ? data.From.CallerIdName : string.Empty;
                                }
                                else
                                {
                                    inData.Type = InCallType.None;
                                }
                            }

                            // Only "inbound" actions, compared case-insensitively, raise the
                            // event; other call actions are dropped.
                            if (string.Compare(inData.Action, "inbound", true) == 0 && IncomingCall != null)
                            {
                                IncomingCall(inData);
                            }
                        });
                    }

                    if (cfg.EnabledFax)
                    {
                        SendTypedCommand(new PBXCommand_SubscribeFax(), (d) =>
                        {
                            //NOP
                        }, "fax", (dic) =>
                        {
                            try
                            {
                                // A missing field or an unexpected shape throws into the catch
                                // below, so that fax is only logged and no event is raised.
                                Dictionary<string, Object> dataDic = JsonConvert.DeserializeObject<Dictionary<string, Object>>(dic["data"].ToString());
                                string phoneNumber = dataDic["callid"].ToString();
                                //remove caller id - split string: {xyz} (caller id) - leave only xyz
                                if (!string.IsNullOrEmpty(phoneNumber))
                                    phoneNumber = phoneNumber.Split(' ')[0];

                                InFaxData inFaxData = new InFaxData() { SenderPhoneNumber = phoneNumber };

                                foreach (JToken data in (dataDic["files"] as JArray))
                                {
                                    inFaxData.Files.Add(new FileFaxData_String
                                    {
                                        Base64 = data["data"].ToString(),
                                        MimeType = data["mime"].ToString()
                                    });
                                }

                                if (IncomingFax != null)
                                    IncomingFax(inFaxData);
                            }
                            catch (Exception error)
                            {
                                Logger.ErrorFormat("Error parsing incoming fax: {0}", error.Message);
                            }
                        });
                    }

                    // Once the subscribe is confirmed, the current state is fetched so
                    // CurrentPresenceState is filled without waiting for a change push.
                    SendTypedCommand(new PBXCommand_SubscribePresenceStates(), (d) =>
                    {
                        GetCurrentPresenceState();
                    }, "presence", (dic) =>
                    {
                        string dataString = dic["data"].ToString();
                        var presenceSerializer = JsonSerializer.Create();
                        using (JsonTextReader presenceReader = new JsonTextReader(new StringReader(dataString)))
                        {
                            PBXInData_Presence data = presenceSerializer.Deserialize<PBXInData_Presence>(presenceReader);
                            // Each push replaces CurrentPresenceState whole. A null message or
                            // type becomes empty, and Id is not set from a push.
                            CurrentPresenceState = new PresenceState
                            {
                                Message = data.Message != null ? data.Message : string.Empty,
                                Type = data.Type != null ? data.Type : string.Empty
                            };
                        }
                    });

                    // The reply's states text is parsed into the list that SetPresenceState
                    // searches. On any failure the old list stays and GetPresenceStatesError
                    // receives the exception message.
                    SendTypedCommand(new PBXCommand_GetPresenceStates(), (dicResult) =>
                    {
                        try
                        {
                                JsonSerializer serializer = JsonSerializer.Create();
                                using (JsonTextReader statesReader = new JsonTextReader(new StringReader(dicResult["states"].ToString())))
                                {
                                    List<PresenceState> states = serializer.Deserialize<List<PresenceState>>(statesReader);
                                    PresenceStates = states;
                                }
                        }
                        catch (Exception error)
                        {
                            if (GetPresenceStatesError != null)
                                GetPresenceStatesError(error.Message);
                        }
                    });
                }
            );
        }

        /// <summary>
        /// Stores the reply handler, and for subscribe commands the push handler, then sends the
        /// command, all under one lock. Because of that lock, the socket thread cannot look up this
        /// ID before both handlers are stored.
        /// </summary>
        private void SendTypedCommand(PBXTypedCommand command, FuncCallback response, string subscriptionType = null, FuncCallback subscriptionResponse = null)
        {
            lock (_ActionCallbacks)
            {
                string actionId = GenerateActionID();
                int retry = 0;
                // Draws a new ID while the current one is still pending, up to
                // Const.MaxTryRandomId times. Reaching the limit drops the command with only a log
                // line, and no callback is registered.
                while (retry < Const.MaxTryRandomId && _ActionCallbacks.ContainsKey(actionId)) { actionId = GenerateActionID(); retry++; }

                if (retry < Const.MaxTryRandomId)
                {
                    command.Id = actionId;

                    // Both a type and a handler are needed; otherwise only the reply handler is
                    // stored.
                    if (!string.IsNullOrEmpty(subscriptionType) && subscriptionResponse != null)
                    {
                        _Subscriptions[subscriptionType] = new Subscription
                        {
                            Type = subscriptionType,
                            Callback = subscriptionResponse
                        };
                    }

                    _ActionCallbacks[actionId] = response;
                    SendCommand(command);
                }
                else
                {
                    Logger.ErrorFormat("Cannot generate action ID");
                }
            }
        }

        /// <summary>
        /// Serializes the command with Json.NET and sends the text. Failures here are only logged,
        /// and the socket client reports its own send errors through OnError.
        /// </summary>
        private void SendCommand(PBXCommand command)
        {
            lock (_SocketClient)
            {
                try
                {
                    JsonSerializer serializer = JsonSerializer.Create();
                    using (StringWriter strWriter = new StringWriter())
                    {
                        serializer.Serialize(strWriter, command);
                        string str = strWriter.ToString();
                        _SocketClient.Send(str);
                    }
                }
                catch (Exception error)
                {
                    Logger.ErrorFormat("Error sending message to webSocket: {0}", error.Message);
                }
            }
        }

        /// <summary>
        /// Random.Next returns 0 to int.MaxValue - 1, so IDs look like "1804289383".
        /// </summary>
        private string GenerateActionID()
        {
            return _Random.Next().ToString();
        }

        /// <summary>
        /// Only commands whose Command is "unsubscribe" go out. One is sent for each stored
        /// subscription whose Type equals the command's Type, and each reply removes that
        /// subscription.
        /// </summary>
        private void Unsubscribe(PBXTypedCommand command)
        {
            if (command.Command == PBXCommandName.Unsubscribe)
            {
                lock (_ActionCallbacks)
                {
                    foreach (KeyValuePair<string, Subscription> subscription in _Subscriptions)
                    {
                        if (subscription.Value.Type == command.Type)
                        {
                            command.Id = subscription.Key;
                            SendTypedCommand(command, (d) =>
                            {
                                // The removal happens later in the reply handler, which waits for
                                // this lock, so the dictionary is not changed while the loop
                                // iterates over it.
                                lock (_ActionCallbacks) _Subscriptions.Remove(subscription.Key);
                            });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A valid reply needs a bool "status". A true status raises success. A false status with a
        /// parsable "message" passes that text to onError. Anything else passes the
        /// invalid-response text, plus the parse error if there was one. With no onError the
        /// failure is dropped.
        /// </summary>
        private void CheckCommandResult(IDictionary<string, object> response, OnResultSuccess onSuccess, OnResultError onError)
        {
            // Ok means a callback has been chosen, not that the command succeeded; it stops the
            // fallback invalid-response call at the end.
            bool Ok = false;
            string errorText = Resources.ResourceText.InvalidResponse;

            if (response.ContainsKey("status") && response["status"].GetType() == typeof(bool))
            {
                if ((bool)response["status"])
                {
                    Ok = true;
                    if (onSuccess != null) onSuccess();
                }
                else if (response.ContainsKey("message"))
                {
                    try
                    {
                        var jsonSerializer = JsonSerializer.Create();
                        // The message value's text is parsed as JSON into PBXMessage. Example:
                        // status false with message {"message":"Busy"} calls onError("Busy"). A
                        // message that parses to null falls through to the invalid-response text.
                        using (JsonTextReader reader = new JsonTextReader(new StringReader(response["message"].ToString())))
                        {
                            PBXMessage message = jsonSerializer.Deserialize<PBXMessage>(reader);
                            if (message != null)
                            {
                                Ok = true;
                                if (onError != null) onError(message.Message);
                            }
                        }
                    }
                    catch (Exception error)
                    {
                        errorText += ": " + error.Message;
                    }
                }
            }

            if(!Ok && onError != null)
            {
                onError(errorText);
            }
        }

        /// <summary>
        /// Asks for the extension state and replaces CurrentPresenceState only when status is true;
        /// any other reply, or an exception, keeps the previous state.
        /// </summary>
        private void GetCurrentPresenceState()
        {
            SendTypedCommand(new PBXCommand_GetExtensionState(), (dic) =>
            {
                try
                {
                    if (dic.ContainsKey("status") && dic["status"].GetType() == typeof(bool) && (bool)dic["status"])
                    {
                        CurrentPresenceState = new PresenceState
                        {
                            Message = dic.ContainsKey("presencemessage") && dic["presencemessage"] != null ? dic["presencemessage"].ToString() : string.Empty,
                            Type = dic.ContainsKey("type") && dic["type"] != null ? dic["type"].ToString() : string.Empty
                        };
                    }
                }
                catch { }
            });
        }

        /// <summary>
        /// Closes a connected client and builds a fresh one for each attempt. Errors are logged and
        /// Status is left as it is, so OnTimer tries again while Starting or Disconnected.
        /// </summary>
        private void ConnectSocketClient()
        {
            lock (_SocketClient)
            {
                try
                {
                    if (_SocketClient.Connected)
                    {
                        _SocketClient.Disconnect();
                    }
                    _SocketClient = new PBXSocketClient();
                    _SocketClient.Connect(_ServerUrl, OnOpen, OnError, OnClose, OnMessageReceived);
                }
                catch (Exception error)
                {
                    Logger.ErrorFormat("Error PBX socket (re)connection: {0}", error.Message);
                }
            }
        }

        /// <summary>
        /// Only a connected client is closed. The event is reset first so that Stop waits for this
        /// close, and OnClose later sets Disconnected.
        /// </summary>
        private void DisconnectSocketClient()
        {
            lock (_SocketClient)
            {
                try
                {
                    if (_SocketClient.Connected)
                    {
                        _DisconnectEvent.Reset();
                        _SocketClient.Disconnect();
                    }
                }
                catch (Exception error)
                {
                    Logger.ErrorFormat("Error PBX socket disconnection: {0}", error.Message);
                }
            }
        }

        private string _ServerUrl;
        /// <summary>
        /// Starts at construction time; OnOpen and every received message move it forward.
        /// </summary>
        private DateTime _LastDataReceived = DateTime.Now;
        private StateStorage _StateStorage;
        #endregion
    }

    #endregion
}
