/*
 * Wraps a WebSocket4Net socket to the local integration server. Start opens it asynchronously and
 * passes the open event and text messages to OnOpen and OnMessageReceived. Send returns false
 * rather than throwing, and Stop closes the socket. Start and Stop take the same lock, so the
 * socket is not replaced while it is being closed.
 */
using System;
using WebSocket4Net;

namespace IntegrationClient
{
    /// <summary>
    /// Client end of the link to the tray program's integration server at ws://localhost:port/.
    /// Its callbacks arrive on the socket's threads.
    /// </summary>
    public class AppIntClient
    {
        private WebSocket _WebSocket;

        public Action OnOpen { get; set; }
        public Action<string> OnMessageReceived { get; set; }

        public bool Opened
        {
            get { return _WebSocket != null && _WebSocket.State == WebSocketState.Open; }
        }

        /// <summary>
        /// Connects unless the link is open or still connecting.
        /// </summary>
        public void Start(int port)
        {
            lock (this)
            {
                // A second Start while the link is open or connecting does nothing; a socket in
                // any other state is disposed and replaced.
                if (_WebSocket != null && (_WebSocket.State == WebSocketState.Open || _WebSocket.State == WebSocketState.Connecting))
                    return;
                if (_WebSocket != null)
                    _WebSocket.Dispose();
                _WebSocket = new WebSocket(string.Format("ws://localhost:{0}/", port));
                // The callbacks are read when each event fires, so they can be set or changed
                // after Start.
                _WebSocket.Opened += (s, e) => { if (OnOpen != null) OnOpen(); };
                _WebSocket.MessageReceived += (s, e) => { if (OnMessageReceived != null) OnMessageReceived(e.Message); };
                _WebSocket.Open();
            }
        }

        public bool Send(string text)
        {
            try
            {
                // Send returns false when the link is not open, and also when the socket throws.
                if (!Opened)
                    return false;
                _WebSocket.Send(text);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void Stop()
        {
            lock (this)
            {
                // A socket that is already closed or was never opened is left alone.
                if (_WebSocket != null && _WebSocket.State != WebSocketState.Closed && _WebSocket.State != WebSocketState.None)
                    _WebSocket.Close();
            }
        }
    }
}
