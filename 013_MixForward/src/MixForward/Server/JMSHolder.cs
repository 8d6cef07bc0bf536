/*
 * Adapts a JMS client to the IServer contract. Start creates the client from the settings' URL,
 * login and password, hooks its message, connect, disconnect and error events, then starts it.
 * Each event is re-raised to this object's subscribers through CSU.Call, with "JMS" as both client
 * id and type name. Incoming message text travels on as UTF-8 bytes with an empty
 * PluginAdditionalInfo. Stop and Dispose dispose the client and clear the field.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Net.Sockets;
using System.Threading;
using DRAREREX.Misc;

namespace MixForward.Server
{
    class JMSHolder : IServer
    {
        /// <summary>
        /// Used as client id and type name in every event raised here and as the prefix of
        /// ToString, so all JMS traffic reports one fixed source.
        /// </summary>
        private const string JMS = "JMS";
        private const string NAME = "JMS client";
        private JMSSettings _settings;
        private JMS.JMSClient _client;

        public JMSHolder(JMSSettings settings)
        {
            _settings = settings;
        }

        public override string ToString()
        {
            return string.Format("{0}: {1}", JMS, _settings.Url);
        }

        #region IServer Members

        public string Name
        {
            get { return NAME; }
        }

        public bool Start()
        {
            _client = new JMS.JMSClient(_settings.Url, _settings.Login, _settings.Password);
            _client.OnMessage += (s, a) =>
            {
                try
                {
                    // Subscribers receive bytes, not text: a message "é" arrives as two UTF-8
                    // bytes.
                    var data = Encoding.UTF8.GetBytes(a.Message);
                    var info = new ForwardContracts.PluginAdditionalInfo() { };
                    CSU.Call(sender: this, handler: clientDataReceived, args: new ServerDataEventArgs(clientId: JMS, typeName: JMS, data: data, additional:info));
                }
                catch { }
            };
            _client.OnConnected += (s, a) => { CSU.Call(sender: this, handler: clientConnected, args: new ServerEventArgs(clientId: JMS, typeName: JMS)); };
            _client.OnDisconnected += (s, a) => { CSU.Call(sender: this, handler: clientDisconnected, args: new ServerEventArgs(clientId: JMS, typeName: JMS)); };
            // Forwards the exception carried in the client's error arguments to OnError
            // subscribers.
            _client.OnError += (s, a) => { CSU.Call(sender: this, handler: error, args: a.Data); };
            // The handlers are attached before Start so that a connect or error raised while
            // starting already reaches subscribers.
            _client.Start();
            return true;
        }

        public void Stop()
        {
            // The null check lets Stop run before Start. Clearing the field below makes a second
            // Stop or a later Dispose do nothing.
            if (_client != null)
            {
                _client.Dispose();
                _client = null;
            }
        }

        public bool Send(string clientId, byte[] data)
        {
            return true;
        }

        /// <summary>
        /// Each accessor combines or removes the delegate and stores the result in the backing
        /// field, which the Start handlers read when raising. The same pattern repeats for every
        /// event below.
        /// </summary>
        private EventHandler<ServerEventArgs> clientConnected;
        public event EventHandler<ServerEventArgs> OnClientConnected
        {
            add { System.Threading.Interlocked.Exchange(ref clientConnected, (EventHandler<ServerEventArgs>)System.Delegate.Combine(clientConnected, value)); }
            remove { System.Threading.Interlocked.Exchange(ref clientConnected, (EventHandler<ServerEventArgs>)System.Delegate.Remove(clientConnected, value)); }
        }

        private EventHandler<ServerEventArgs> clientDisconnected;
        public event EventHandler<ServerEventArgs> OnClientDisconnected
        {
            add { System.Threading.Interlocked.Exchange(ref clientDisconnected, (EventHandler<ServerEventArgs>)System.Delegate.Combine(clientDisconnected, value)); }
            remove { System.Threading.Interlocked.Exchange(ref clientDisconnected, (EventHandler<ServerEventArgs>)System.Delegate.Remove(clientDisconnected, value)); }
        }

        private EventHandler<ServerDataEventArgs> clientDataReceived;
        public event EventHandler<ServerDataEventArgs> OnDataReceived
        {
            add { System.Threading.Interlocked.Exchange(ref clientDataReceived, (EventHandler<ServerDataEventArgs>)System.Delegate.Combine(clientDataReceived, value)); }
            remove { System.Threading.Interlocked.Exchange(ref clientDataReceived, (EventHandler<ServerDataEventArgs>)System.Delegate.Remove(clientDataReceived, value)); }
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            Stop();
        }

        #endregion

        #region IErrorReporter Members

        private ContainingEventHandler<Exception> error;
        public event ContainingEventHandler<Exception> OnError
        {
            add { System.Threading.Interlocked.Exchange(ref error, (ContainingEventHandler<Exception>)System.Delegate.Combine(error, value)); }
            remove { System.Threading.Interlocked.Exchange(ref error, (ContainingEventHandler<Exception>)System.Delegate.Remove(error, value)); }
        }

        #endregion
    }
}
