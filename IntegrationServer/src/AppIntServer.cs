/*
 * Wraps a SuperSocket WebSocket server so that JSON commands from clients go by name to the
 * handlers in CommandHandlers, and replies or broadcasts go out as JSON envelopes. Start sets up
 * the port, subscribes the receive callback and starts listening. Each incoming text is
 * deserialized into IntCommandFromClient and routed to the handler keyed by its CommandName. Send
 * wraps payloads in IntMessageFromServer for one session or for every connected session.
 */
using System;
using System.Collections.Generic;
using SuperSocket.WebSocket;
using SuperSocket.SocketBase;
using Common;
using Newtonsoft.Json;
using SuperSocket.SocketBase.Logging;

namespace IntegrationServer
{
    public class AppIntServer
    {
        public delegate void OnCommand(IntCommandFromClient command, WebSocketSession session);

        /// <summary>
        /// Keys match with the default case-sensitive string comparer, and a command name with no
        /// entry is logged and dropped.
        /// </summary>
        public Dictionary<string, OnCommand> CommandHandlers { get; private set; } 

        private WebSocketServer _Server = new WebSocketServer();

        public AppIntServer()
        {
            CommandHandlers = new Dictionary<string, OnCommand>();
        }

        public bool Start(int port)
        {
            if (!_Server.Setup(port))
            {
                _Logger.Error("Integration Server setup error. Probably cannot setup the port");
                return false;
            }
            // Subscribed between Setup and Start so the callback is in place before the server
            // starts accepting clients.
            _Server.NewMessageReceived += Server_NewMessageReceived;
            if (!_Server.Start())
            {
                _Logger.Error("Integration Server start error");
                return false;
            }

            _Logger.Info("Integration server started successully");
            return true;
        }

        

        public void Stop()
        {
            _Server.Stop();
        }

        public void Send(string commandName, object data, WebSocketSession session)
        {
            // The payload is serialized on its own and stored as a string in Data, so it is JSON
            // nested inside JSON: data {A=1} arrives as Data "{\"A\":1}".
            string sdata = JsonConvert.SerializeObject(data);
            string toSend = JsonConvert.SerializeObject(new IntMessageFromServer() { CommandName = commandName, Data = sdata });
            // A null session means broadcast to every connected session.
            if (session == null)
            {
                foreach (var s in _Server.GetAllSessions())
                {
                    s.Send(toSend);
                }
            }
            else
            {
                session.Send(toSend);
            }
        }

        void Server_NewMessageReceived(WebSocketSession session, string message)
        {
            _Logger.DebugFormat("IntServer: message received: {0}", message);
            try
            {
                IntCommandFromClient command = JsonConvert.DeserializeObject<IntCommandFromClient>(message);
                if (CommandHandlers.ContainsKey(command.CommandName))
                {
                    _Logger.DebugFormat("Handler found for command: {0}", command.CommandName);
                    CommandHandlers[command.CommandName].Invoke(command, session);
                }
                else
                {
                    _Logger.ErrorFormat("Unrecognized command: {0}", command.CommandName);
                }
            }
            catch (Exception ex)
            {
                // Malformed JSON, a null command or CommandName, and exceptions thrown inside a
                // handler all end here, and only the exception message is logged.
                _Logger.ErrorFormat("Error receivng command: {0}",ex.Message);
            }
        }

        /// <summary>
        /// Borrows the wrapped server's logger instead of keeping its own.
        /// </summary>
        private ILog _Logger {
            get
            {
                return _Server.Logger;
            }
        }
    }
}
