/*
 * Runs startup and event routing for the tray program. Startup reads the settings, registers the
 * add-in command handlers on the integration server and starts it, then builds the storage
 * folders, tray icon, menu and window manager before starting the PBX link and two dispatcher
 * timers. Add-in requests and incoming PBX calls, SMS and faxes are queued onto the UI thread
 * through Dispatch, while the success and error events show their message directly. The UI timer
 * pushes a changed config to the add-ins and keeps the menu and icon in step with the PBX status.
 * Quit_Click undoes the startup before shutting down.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Common;
using Configuration;
using IntegrationClient;
using IntegrationServer;
using Newtonsoft.Json;
using PBXCommunicator;
using Resources;
using ZuluStorage;

namespace IntegrationCenter
{
    /// <summary>
    /// The tray program: reads the settings, shows the tray icon and its menu, offers the
    /// integration server to the Outlook add-in, keeps the PBX link, and hands PBX events and
    /// add-in requests to the windows on the UI thread. It ends only through Quit.
    /// </summary>
    public partial class App : Application
    {
        private static System.Windows.Forms.NotifyIcon _NotifyIcon;
        private static NotifyIconManager _NotifyIconManager;
        private static MenuManager _MenuManager;
        private static WindowManager _WindowManager;
        private static AppIntServer _IntServer;
        /// <summary>
        /// Both timers are DispatcherTimers created at startup, so their Tick handlers run on the
        /// UI thread; this one drives PBX.OnTimer every PBXSocketTimeout milliseconds.
        /// </summary>
        private static DispatcherTimer _PBXTimer;
        private static DispatcherTimer _UITimer;
        /// <summary>
        /// JSON of the config last seen by UpdateUI; it starts null, so the first tick always
        /// pushes the config to the add-ins.
        /// </summary>
        private static string _LinkedConfig;

        /// <summary>
        /// Pre-fills the number in the call, SMS and fax forms opened from the tray menu; it is
        /// empty unless set from elsewhere.
        /// </summary>
        public static string RememberedPhone { get; set; } = string.Empty;
        public static SmsStorageFolder TheStorageFolderSMS { get; private set; }
        public static FaxStorageFolder TheStorageFolderFaxes { get; private set; }

        /// <summary>
        /// The communicator is fetched through Get on every use instead of being held in a field.
        /// </summary>
        private static PBXCommunicator.PBXCommunicator PBX { get { return PBXCommunicator.PBXCommunicator.Get(); } }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            General settings = General.Get();
            settings.Read();
            log4net.Config.XmlConfigurator.Configure();

            // Started by a tel: link as "IntegrationCenter.exe call tel:NUMBER".
            string callNumber = e.Args.Length > 1 && e.Args[0] == "call" ? Uri.UnescapeDataString(e.Args[1].Substring(e.Args[1].IndexOf(':') + 1)) : null;

            // Handlers are registered before Start, so they are in place from the first request
            // the server receives.
            _IntServer = new AppIntServer();
            // Config is answered at once to the asking session only; the other three commands open
            // forms or drive the PBX, so they are queued to the UI thread through Dispatch.
            _IntServer.CommandHandlers[IntCommandName.Config] = (command, session) => _IntServer.Send(IntCommandName.Config, LinkConfig(), session);
            _IntServer.CommandHandlers[IntCommandName.OutgoingCall] = (command, session) => Dispatch(() => HandleOutgoingCall(command.RecipientPhoneNumber));
            _IntServer.CommandHandlers[IntCommandName.OutgoingSms] = (command, session) => Dispatch(() => HandleOutgoingSms(command.RecipientPhoneNumber, command.Text));
            _IntServer.CommandHandlers[IntCommandName.OutgoingFax] = (command, session) => Dispatch(() => ShowOutgoingFax(command.RecipientPhoneNumber, command.RecipientName));
            // A failed Start is taken to mean another instance holds the port. Only a tel: launch
            // hands the number over and exits; without a number, startup carries on either way.
            if (!_IntServer.Start(settings.IntegrationSocketPort) && callNumber != null)
            {
                // The program already runs: the number goes to it, and this start ends.
                SendToRunningProgram(settings.IntegrationSocketPort, callNumber);
                // Shutdown only asks the application to end, so the return is needed to keep the
                // rest of the setup from running.
                Shutdown();
                return;
            }

            // An empty PBX address opens the config dialog modally, so the settings can be filled
            // in before the storage folders and the PBX link are set up.
            if (string.IsNullOrEmpty(settings.PBXSocketAddr))
                new ConfigForm(settings, false).ShowDialog();
            URLProtocolConfiguration.Update(Assembly.GetEntryAssembly().Location);

            // Everything kept lives under the roaming application data folder: State.json for the
            // PBX, plus SMS and Fax history folders with their day and size limits.
            string dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Zulu");
            StateStorage stateStorage = new StateStorage(Path.Combine(dataFolder, "State.json"));
            TheStorageFolderSMS = new SmsStorageFolder(Path.Combine(dataFolder, "SMS"), settings.HistorySMSTime, settings.HistorySMSSize);
            TheStorageFolderFaxes = new FaxStorageFolder(Path.Combine(dataFolder, "Fax"), settings.HistoryFaxTime, settings.HistoryFaxSize);

            _MenuManager = new MenuManager();
            // The icon shows the "unavailable" image until UpdateUI sees a login with a presence
            // state.
            _NotifyIcon = new System.Windows.Forms.NotifyIcon { ContextMenu = _MenuManager.TrayMenu };
            _NotifyIconManager = new NotifyIconManager(_NotifyIcon);
            _NotifyIconManager.SetIconByState("unavailable");
            _NotifyIcon.Visible = true;
            _WindowManager = new WindowManager();

            // Handlers are attached before Start, so they are in place when the link comes up.
            SubscribePBXEvents();
            PBX.Start(string.Format("ws://{0}:{1}", settings.PBXSocketAddr, settings.PBXSocketPort), settings.PBXUserName, settings.PBXPassword, stateStorage);

            _PBXTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(settings.PBXSocketTimeout) };
            _PBXTimer.Tick += (s, args) => PBX.OnTimer();
            _PBXTimer.Start();
            _UITimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(settings.UIUpdateTimeout) };
            _UITimer.Tick += (s, args) => UpdateUI();
            _UITimer.Start();

            // The command-line number is handled after the PBX link is started; if the login is
            // not finished yet, HandleOutgoingCall opens the call form instead of dialing.
            if (callNumber != null)
                HandleOutgoingCall(callNumber);
        }

        /// <summary>
        /// What the add-in is told: brand and features come with the PBX login.
        /// </summary>
        private static ConfigData LinkConfig()
        {
            // Built fresh on each call, so UpdateUI sees any change to the settings on its next
            // tick.
            General settings = General.Get();
            return new ConfigData { Brand = settings.Brand, EnableCall = settings.EnabledCall, EnableSms = settings.EnabledSms, EnableFax = settings.EnabledFax };
        }

        private static void Dispatch(Action action)
        {
            // BeginInvoke queues the action and returns at once, so the caller's thread never
            // waits on the UI thread.
            Current.Dispatcher.BeginInvoke(action);
        }

        private static void SendToRunningProgram(int port, string number)
        {
            // Used only by a second start: it connects to the running instance's server, sends one
            // OutgoingCall command and disconnects.
            AppIntClient client = new AppIntClient();
            ManualResetEvent sent = new ManualResetEvent(false);
            // OnOpen runs on the socket's thread; it sends the command first and then releases the
            // wait below.
            client.OnOpen = () =>
            {
                client.Send(JsonConvert.SerializeObject(new IntCommandFromClient { CommandName = IntCommandName.OutgoingCall, RecipientPhoneNumber = number }));
                sent.Set();
            };
            client.Start(port);
            // The wait is capped at 5000 ms; if the link never opens, the number is not delivered,
            // and Stop runs either way.
            sent.WaitOne(5000);
            client.Stop();
        }

        /// <summary>
        /// Menu and tray icon follow the PBX status and presence state; a changed config goes to
        /// every linked add-in.
        /// </summary>
        private static void UpdateUI()
        {
            // The serialized JSON is compared, so add-ins get a Config message only when a value
            // has changed; a null session sends it to every linked add-in.
            ConfigData config = LinkConfig();
            string linkedConfig = JsonConvert.SerializeObject(config);
            if (linkedConfig != _LinkedConfig)
                _IntServer.Send(IntCommandName.Config, config, null);
            _LinkedConfig = linkedConfig;
            PBXCommunicator.PBXCommunicator pbx = PBX;
            // An empty state stands for having no current presence state.
            string state = pbx.CurrentPresenceState != null ? pbx.CurrentPresenceState.Type : string.Empty;
            _MenuManager.CheckMenuEnabled(pbx.Status);
            // The states menu is rebuilt from the PBX's state types with the current one checked;
            // a click passes the item's text to SetPresenceState, so the menu text must be the
            // state's Type.
            _MenuManager.CheckUpdateStatesMenu(pbx.PresenceStates.Select(s => s.Type), state, (sender, e) =>
                PBX.SetPresenceState(((System.Windows.Forms.MenuItem)sender).Text));
            // The icon is chosen by state name only when logged in with a state; logged in with an
            // empty state, or any other status, gives "unavailable".
            _NotifyIconManager.SetIconByState(pbx.Status == PBXCommunicatorStatus.LoggedIn && state != string.Empty ? state : "unavailable");
            // The tooltip reads "Brand: state" when logged in, for example "Acme: away", and
            // otherwise the status name.
            _NotifyIconManager.SetIconText(pbx.Status == PBXCommunicatorStatus.LoggedIn ? General.Get().Brand + ": " + state : pbx.Status.ToString());
        }

        private static void SubscribePBXEvents()
        {
            PBXCommunicator.PBXCommunicator pbx = PBX;
            // Only the three incoming events go through Dispatch; the success and error handlers
            // below call InfoMessageForm.Show on whatever thread raises them.
            pbx.IncomingCall += data => Dispatch(() => OnIncomingCall(data));
            pbx.IncomingSms += (number, text) => Dispatch(() => OnIncomingSms(number, text));
            pbx.IncomingFax += data => Dispatch(() => OnIncomingFax(data));
            pbx.OutgoingCallSuccess += () => InfoMessageForm.Show(ResourceText.CallPlaced);
            pbx.OutgoingSmsSuccess += () => InfoMessageForm.Show(ResourceText.SmsSent);
            pbx.OutgoingFaxSuccess += () => InfoMessageForm.Show(ResourceText.FaxSent);
            pbx.OutgoingCallError += error => InfoMessageForm.Show(string.Format(ResourceText.CallFailed, error));
            pbx.OutgoingSmsError += error => InfoMessageForm.Show(string.Format(ResourceText.SmsFailed, error));
            pbx.OutgoingFaxError += error => InfoMessageForm.Show(string.Format(ResourceText.FaxFailed, error));
            pbx.SetStateError += error => InfoMessageForm.Show(string.Format(ResourceText.SetStateFailed, error));
            pbx.GetPresenceStatesError += error => InfoMessageForm.Show(string.Format(ResourceText.GetStatesFailed, error));
        }

        private static void OnIncomingCall(InCallData data)
        {
            _NotifyIconManager.SetLastCallInfo(data);
            // PopupTimeout is in seconds and the balloon takes milliseconds, so 5 becomes 5000.
            _NotifyIcon.ShowBalloonTip(General.Get().PopupTimeout * 1000, ResourceText.IncomingCall, data.PhoneNumber + " " + data.CallerId, System.Windows.Forms.ToolTipIcon.Info);
            // With AutoPopup above zero, the URL or contact is opened before the window manager is
            // told of the call.
            if (General.Get().AutoPopup > 0)
                OpenCallLink(data);
            _WindowManager.IncomingCall(data);
        }

        private static void OnIncomingSms(string number, string text)
        {
            // A fresh Guid identifies the SMS in the message queue. The SMS is saved to history
            // first, which rereads the folder and fires OnStorageChanged, then queued as "sms",
            // then shown.
            InSmsData data = new InSmsData { PhoneNumber = number, Message = text, Guid = Guid.NewGuid() };
            TheStorageFolderSMS.AddIncoming(data, DateTime.Now);
            MessageQueueManager.AddItem(General.Get().QueueFolder, "sms", data);
            _WindowManager.IncomingSms(number, text);
        }

        private static void OnIncomingFax(InFaxData data)
        {
            // The Guid is set on the PBX's own object, so the item that is stored, queued and
            // shown carries the same id.
            data.Guid = Guid.NewGuid();
            TheStorageFolderFaxes.AddIncoming(data, DateTime.Now);
            MessageQueueManager.AddItem(General.Get().QueueFolder, "fax", data);
            _WindowManager.IncomingFax(data);
        }

        /// <summary>
        /// A web URL opens in the browser; a contact pop-up shows the caller's Outlook contact.
        /// </summary>
        public static void OpenCallLink(InCallData data)
        {
            try
            {
                Uri uri;
                // Only absolute http or https URLs reach Process.Start; other schemes or relative
                // text do nothing.
                if (data.Type == InCallType.Url && Uri.TryCreate(data.Url, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                    Process.Start(data.Url);
                else if (data.Type == InCallType.ContactPopup)
                    new OutlookHandler().ShowContact(data.Url, data.PhoneNumber);
            }
            catch (Exception ex)
            {
                // Any failure is shown as a message, so it does not escape the dispatched event
                // handler.
                InfoMessageForm.Show(string.Format("{0}: {1}", ResourceText.ErrorOpenContactOrUrl, ex.Message));
            }
        }

        /// <summary>
        /// Dials at once when AutoCallOnClick is on and the PBX login is done, otherwise opens the
        /// call form with the number.
        /// </summary>
        private static void HandleOutgoingCall(string number)
        {
            // Dialing at once needs all three: AutoCallOnClick above zero, a non-empty number and
            // a finished login. Otherwise the form opens, with the number if there is one.
            if (General.Get().AutoCallOnClick > 0 && !string.IsNullOrEmpty(number) && PBX.Status == PBXCommunicatorStatus.LoggedIn)
                PBX.OutgoingCall(number);
            else
                ShowOutgoingCall(number);
        }

        /// <summary>
        /// With a text the SMS goes out from the first SMS number and into the history; without one
        /// the SMS form opens.
        /// </summary>
        private static void HandleOutgoingSms(string number, string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                ShowOutgoingSms(number);
                return;
            }
            // The sender is the first SMS id, or empty when the PBX has none or the list is null.
            string from = PBX.SmsIds != null && PBX.SmsIds.Count > 0 ? PBX.SmsIds[0] : string.Empty;
            PBX.OutgoingSms(from, number, text);
            // The history entry is written as soon as the send is issued; success or failure
            // arrives later through the PBX events.
            TheStorageFolderSMS.AddOutgoing(new OutSmsData { RecipientPhoneNumber = number, MyPhoneNumber = from, Message = text }, DateTime.Now);
        }

        private static void ShowOutgoingCall(string number)
        {
            // A null number becomes empty, so the form always binds to a string.
            new OutgoingCallForm { DataContext = new OutCallData { RecipientPhoneNumber = number ?? string.Empty } }.Show();
        }

        private static void ShowOutgoingSms(string number)
        {
            new OutgoingSmsForm { DataContext = new OutSmsData { RecipientPhoneNumber = number ?? string.Empty, MyPhoneNumber = string.Empty, Message = string.Empty } }.Show();
        }

        private static void ShowOutgoingFax(string number, string name)
        {
            // The sender fields come from the settings, and Files starts empty for the form to
            // fill.
            General settings = General.Get();
            new OutgoingFaxForm
            {
                DataContext = new OutFaxData
                {
                    RecipientPhoneNumber = number ?? string.Empty,
                    RecipientName = name ?? string.Empty,
                    Message = string.Empty,
                    MyName = settings.MyName ?? string.Empty,
                    MyEmail = settings.MyEmail ?? string.Empty,
                    MyPhoneNumber = settings.MyPhone ?? string.Empty,
                    Files = new ObservableCollection<FileInfo>()
                }
            }.Show();
        }

        /// <summary>
        /// The tray menu's call, SMS and fax items use RememberedPhone; the fax form opens without
        /// a recipient name.
        /// </summary>
        public static void OutgoingCall_Click(object sender, EventArgs e) { ShowOutgoingCall(RememberedPhone); }
        public static void OutgoingSms_Click(object sender, EventArgs e) { ShowOutgoingSms(RememberedPhone); }
        public static void OutgoingFax_Click(object sender, EventArgs e) { ShowOutgoingFax(RememberedPhone, string.Empty); }
        /// <summary>
        /// Each history window gets its folder as an IHistoryFormContext, which supplies the
        /// columns and items.
        /// </summary>
        public static void HistorySms_Click(object sender, EventArgs e) { new HistoryForm(TheStorageFolderSMS).Show(); }
        public static void HistoryFax_Click(object sender, EventArgs e) { new HistoryForm(TheStorageFolderFaxes).Show(); }
        public static void Configuration_Click(object sender, EventArgs e) { new ConfigForm(General.Get(), true).ShowDialog(); }
        public static void About_Click(object sender, EventArgs e) { new AboutForm().Show(); }

        public static void Quit_Click(object sender, EventArgs e)
        {
            // The timers stop first so no tick reaches the PBX after it stops. The icon is hidden
            // before shutdown so it does not stay in the tray.
            _PBXTimer.Stop();
            _UITimer.Stop();
            PBX.Stop();
            _IntServer.Stop();
            _NotifyIcon.Visible = false;
            Current.Shutdown();
        }
    }
}
