// Stand-in for the SuperSocket.WebSocket server that AppIntServer and stubs/PBX use: called
// members only. The WebSocket work is handed to WebSocketSharp-netstandard; logging to log4net.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using SuperSocket.SocketBase;
using SuperSocket.SocketBase.Logging;

namespace SuperSocket.SocketBase
{
    public delegate void SessionHandler<TAppSession, TParam>(TAppSession session, TParam value);
}

namespace SuperSocket.SocketBase.Logging
{
    /// <summary>
    /// SuperSocket's ILog also has Warn and Fatal methods, with their Format forms, and
    /// IsDebugEnabled-style flags. This stub has only the Debug, Info and Error forms.
    /// </summary>
    public interface ILog
    {
        void Debug(object message);
        void DebugFormat(string format, params object[] args);
        void Info(object message);
        void InfoFormat(string format, params object[] args);
        void Error(object message);
        void ErrorFormat(string format, params object[] args);
    }

    class Log4NetLog : ILog
    {
        readonly log4net.ILog _Log = log4net.LogManager.GetLogger("SuperSocket");
        public void Debug(object message) { _Log.Debug(message); }
        public void DebugFormat(string format, params object[] args) { _Log.DebugFormat(format, args); }
        public void Info(object message) { _Log.Info(message); }
        public void InfoFormat(string format, params object[] args) { _Log.InfoFormat(format, args); }
        public void Error(object message) { _Log.Error(message); }
        public void ErrorFormat(string format, params object[] args) { _Log.ErrorFormat(format, args); }
    }
}

namespace SuperSocket.WebSocket
{
    /// <summary>
    /// One connected client.
    /// </summary>
    public class WebSocketSession
    {
        internal Behavior Behavior { get; set; }

        public void Send(string message)
        {
            Behavior.SendText(message);
        }
    }

    internal class Behavior : WebSocketSharp.Server.WebSocketBehavior
    {
        internal WebSocketServer Server { get; set; }
        internal WebSocketSession Session { get; private set; }

        /// <summary>
        /// A session that has closed sends nothing.
        /// </summary>
        internal void SendText(string message)
        {
            if (State == WebSocketSharp.WebSocketState.Open)
                Send(message);
        }

        protected override void OnOpen()
        {
            Session = new WebSocketSession { Behavior = this };
            Server.Opened(this);
        }

        protected override void OnMessage(WebSocketSharp.MessageEventArgs e)
        {
            // Binary frames are dropped here. SuperSocket's WebSocketServer raises NewDataReceived
            // for them, an event this stub does not have.
            if (e.IsText)
                Server.Received(Session, e.Data);
        }

        protected override void OnClose(WebSocketSharp.CloseEventArgs e)
        {
            Server.Closed(this);
        }
    }

    /// <summary>
    /// A WebSocket server on one port, path "/", on every local address.
    /// </summary>
    public class WebSocketServer
    {
        private WebSocketSharp.Server.WebSocketServer _Server;
        private readonly List<Behavior> _Sessions = new List<Behavior>();

        public WebSocketServer()
        {
            Logger = new Log4NetLog();
        }

        public ILog Logger { get; private set; }

        public event SessionHandler<WebSocketSession, string> NewMessageReceived;

        public bool Setup(int port)
        {
            if (port <= 0 || port > 65535)
                return false;
            _Server = new WebSocketSharp.Server.WebSocketServer(IPAddress.Any, port, false);
            _Server.AddWebSocketService<Behavior>("/", b => b.Server = this);
            return true;
        }

        /// <summary>
        /// False when the port cannot be taken.
        /// </summary>
        public bool Start()
        {
            try
            {
                _Server.Start();
                return _Server.IsListening;
            }
            catch (Exception ex)
            {
                Logger.ErrorFormat("WebSocket server start: {0}", ex.Message);
                return false;
            }
        }

        public void Stop()
        {
            if (_Server != null && _Server.IsListening)
                _Server.Stop();
        }

        public IEnumerable<WebSocketSession> GetAllSessions()
        {
            lock (_Sessions)
                return _Sessions.Select(b => b.Session).ToList();
        }

        internal void Opened(Behavior behavior) { lock (_Sessions) _Sessions.Add(behavior); }
        internal void Closed(Behavior behavior) { lock (_Sessions) _Sessions.Remove(behavior); }

        internal void Received(WebSocketSession session, string message)
        {
            var handler = NewMessageReceived;
            if (handler != null)
                handler(session, message);
        }
    }
}
