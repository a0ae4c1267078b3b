/*
 * Wraps one WebSocket4Net connection and forwards its open, error, close and text-message events
 * to the four callbacks given to Connect. Connected becomes true on the opened event and false on
 * the closed event, and the closed handler disposes the socket before calling OnClose.
 * PBXCommunicator creates a new instance for every connect and sends its commands through Send.
 */
using System;
using System.Linq;
using WebSocket4Net;
using log4net;

namespace PBXCommunicator
{
    public class PBXSocketClient
    {
        private long _LastReceivedDataTick = DateTime.Now.Ticks;
        private WebSocket _WebSocket;
        private Action OnOpen;
        private Action<string> OnError;
        private Action OnClose;
        private Action<string> OnMessageReceived;

        public PBXSocketClient()
        {
        }

        public bool Connected { get; private set; }

        /// <summary>
        /// Callbacks are stored before the socket is built, so events raised during Open find them.
        /// Open returns before the link is up, and the outcome arrives through the Opened or Error
        /// event. A failure to build or open the socket is logged and passed to onError.
        /// </summary>
        public void Connect(string serverUrl, Action onOpen, Action<string> onError, Action onClose, Action<string> onMessageReceived)
        {
            OnOpen = onOpen;
            OnClose = onClose;
            OnError = onError;
            OnMessageReceived = onMessageReceived;

            lock (this)
            {
                try
                {
                    _WebSocket = new WebSocket(serverUrl);
                    _WebSocket.Opened += new EventHandler(Websocket_Opened);
                    _WebSocket.Error += new EventHandler<SuperSocket.ClientEngine.ErrorEventArgs>(Websocket_Error);
                    _WebSocket.Closed += new EventHandler(Websocket_Closed);
                    _WebSocket.MessageReceived += new EventHandler<MessageReceivedEventArgs>(Websocket_MessageReceived);

                    _WebSocket.Open();
                }
                catch (Exception error)
                {
                    Logger.ErrorFormat("Error PBX socket connection: {0}", error.Message);
                    if(OnError != null)
                        OnError(error.Message);
                }
            }
        }

        /// <summary>
        /// Exceptions from closing are ignored.
        /// </summary>
        public void Disconnect()
        {
            lock (this)
            {
                try
                {
                    _WebSocket.Close();
                }
                catch (Exception )
                {
                }
            }
        }

        /// <summary>
        /// Not locked here; PBXCommunicator sends under its own lock. A failure is logged and
        /// passed to OnError, which in PBXCommunicator closes the link.
        /// </summary>
        public void Send(string str)
        {
            try
            {
                Logger.DebugFormat("SEND: {0}", str);
                _WebSocket.Send(str);
            }
            catch (Exception error)
            {
                Logger.ErrorFormat("Error PBX socket connection: {0}", error.Message);
                if (OnError != null)
                    OnError(error.Message);
            }
        }

        private void Websocket_Opened(object sender, EventArgs e)
        {
            Logger.Info("PBX socket connected successfully");

            Connected = true;

            if (OnOpen != null)
                OnOpen();
        }

        private void Websocket_Error(object sender, SuperSocket.ClientEngine.ErrorEventArgs e)
        {
            Logger.ErrorFormat("Error PBX socket connection: {0}", e.Exception.Message);

            if (OnError != null)
                OnError(e.Exception.Message);
        }

        /// <summary>
        /// The socket is disposed before OnClose runs.
        /// </summary>
        private void Websocket_Closed(object sender, EventArgs e)
        {
            Connected = false;
            Logger.Info("PBX socket disconnected");

            _WebSocket.Dispose();

            if (OnClose != null)
                OnClose();
        }

        private void Websocket_MessageReceived(object sender, MessageReceivedEventArgs e)
        {
            // Only the first 400 characters are logged; the handler gets the full text.
            Logger.DebugFormat("RECEIVE: {0}", e.Message.Substring(0, Math.Min(e.Message.Length, 400)));

            if (OnMessageReceived != null)
                OnMessageReceived(e.Message);
        }

        private ILog Logger { get { return LogManager.GetLogger(typeof(PBXSocketClient)); } }
    }

    /// <summary>
    /// OnTimer reconnects in Starting and Disconnected and pings in Connected and LoggedIn; the
    /// other values make it do nothing.
    /// </summary>
    public enum PBXCommunicatorStatus
    {
        Starting,
        Connecting,
        Connected,
        LoggedIn,
        Disconnected,
        Stopping,
        Stopped,
    }
}
