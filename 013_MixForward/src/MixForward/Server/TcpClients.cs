/*
 * Polls TCP endpoints: TcpClients makes one TcpClientSimple per configured address, re-raises each
 * child's connect, disconnect, data and error events as its own, and passes Start and Stop to
 * every child. Each TcpClientSimple runs a thread that connects, then works in rounds: it sends
 * its optional message ending in a carriage return, reads up to 1024 bytes and publishes them with
 * a terminal id and address, then sleeps the configured interval. A dropped connection is reported
 * and retried at once; a failed connect waits five seconds. Stop sets an exit flag, closes the
 * socket, wakes the wait and joins the thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Forms;
using System.Threading;
using DRAREREX.Misc;
using log4net;

namespace MixForward.Server
{
    class TcpClients : IServer
    {
        #region variables

        /// <summary>
        /// Filled once in the constructor, in the order of settings.Addresses. An empty list makes
        /// Start and Stop do nothing.
        /// </summary>
        List<TcpClientSimple> _clients = new List<TcpClientSimple>();

        #endregion

        #region Constructors

        public TcpClients(TcpClientsSettings settings)
        {

            foreach (var addr in settings.Addresses)
            {
                var client = new TcpClientSimple(IPAddress.Parse(addr.IpAddress), addr.Port, addr.Message, addr.Interval, addr.IdTerminal);
                // The child's arguments pass through unchanged, so subscribers see this object as
                // sender but the child's address:port Name as client id.
                client.OnClientConnected += (s, args) => { CSU.Call(sender: this, handler: clientConnected, args: args); };
                client.OnClientDisconnected += (s, args) => { CSU.Call(sender: this, handler: clientDisconnected, args: args); };
                client.OnDataReceived += (s, args) => { CSU.Call(sender: this, handler: clientDataReceived, args: args); };
                client.OnError += (s, args) => { CSU.Call(sender: this, handler: error, args: args.Data); };
                _clients.Add(client);
            }
        }

        #endregion


        #region IServer Members

        public string Name
        {
            get { return "Tcpip clients"; }
        }

        public bool Start()
        {
            _clients.ForEach(o => o.Start());
            return true;
        }

        public void Stop()
        {
            // Each child's Stop joins its thread, so this returns only after every loop has ended,
            // one child after another.
            _clients.ForEach(o => o.Stop());
        }

        public void Dispose()
        {
            Stop();
        }

        public bool Send(string clientId, byte[] data)
        {
            throw new NotImplementedException();
        }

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

        #region IErrorReporter Members

        private ContainingEventHandler<Exception> error;
        public event ContainingEventHandler<Exception> OnError
        {
            add { System.Threading.Interlocked.Exchange(ref error, (ContainingEventHandler<Exception>)System.Delegate.Combine(error, value)); }
            remove { System.Threading.Interlocked.Exchange(ref error, (ContainingEventHandler<Exception>)System.Delegate.Remove(error, value)); }
        }

        #endregion
    }

    class TcpClientSimple : IDisposable
    {
        private const string TCPCLIENT = "TCPCLIENT";
        private Socket _sock;
        private IPAddress _address;
        private int _port;
        private string _message;
        private int _interval;
        private string _terminalId;
        private bool _exitThread;
        /// <summary>
        /// Milliseconds used as the send and receive timeout and as the wait after a failed
        /// connect.
        /// </summary>
        private const int _sleep = 5000;
        private Thread _connectThread;

        public TcpClientSimple(IPAddress address, int port, string message, int interval, string terminalId)
        {
            _address = address;
            _port = port;
            _message = message;
            _interval = interval;
            _terminalId = terminalId;
        }

        private bool connectToSocket()
        {
            var endPoint = new IPEndPoint(_address, _port);

            // A new socket is made for each attempt. Being InterNetwork, it suits only IPv4
            // addresses; Connect to another family throws and is reported below.
            _sock = new Socket(AddressFamily.InterNetwork,
                        SocketType.Stream,
                        ProtocolType.Tcp);

            // With these timeouts, a peer that sends nothing makes Receive throw after 5000 ms.
            // That ends the round loop with an error and a disconnect, and the thread reconnects.
            _sock.ReceiveTimeout = _sleep;
            _sock.SendTimeout = _sleep;

            try
            {
                _sock.Connect(endPoint);
                if (_sock.Connected)
                {
                    CSU.Call(sender: this, handler: clientConnected, args: new ServerEventArgs(clientId: Name, typeName: TCPCLIENT));
                }
                return true;
            }
            catch (Exception ex)
            {
                // On failure the error is reported and the half-made socket is closed. Returning
                // false sends the loop into its five-second wait.
                CSU.Call(sender: this, handler: error, args: ex);
                closeSocket();
                return false;
            }

        }

        /// <summary>
        /// Runs both on the loop thread and from Stop. Errors from Shutdown or Close are ignored
        /// and the field is nulled, so a second call does nothing.
        /// </summary>
        private void closeSocket()
        {
            try
            {
                if (_sock != null)
                {
                    if (_sock.Connected)
                    {
                        _sock.Shutdown(SocketShutdown.Both);
                    }
                    _sock.Close();
                }
            }
            catch { }
            _sock = null;
        }

        /// <summary>
        /// Set by Stop to end the retry wait early. Being auto-reset, a Set made while nobody waits
        /// makes the next wait return at once.
        /// </summary>
        AutoResetEvent _exitEvent = new AutoResetEvent(false);

        public bool Start()
        {
            // A second Start while running does nothing; after Stop clears the thread, Start can
            // run again.
            if (_connectThread == null)
            {
                lock (this)
                {
                    _exitThread = false;
                }
                _connectThread = new Thread(connectThread);
                _connectThread.Start();
            }

            return true;
        }

        public void Stop()
        {
            // Flag and socket change under the loop's lock, so the loop either sees the flag at
            // its next check or has its pending socket call fail. Set then ends any retry wait
            // before Join.
            if (_connectThread != null)
            {
                lock (this)
                {
                    _exitThread = true;
                    closeSocket();
                }
                _exitEvent.Set();
                _connectThread.Join();
                _connectThread = null;
            }
        }

        private void connectThread()
        {
            while (true)
            {
                lock (this)
                {
                    if (_exitThread)
                        break;
                }
                if (connectToSocket())
                {
                    // Each round reads at most 1024 bytes, so a 3000-byte reply takes at least
                    // three rounds, each sending the message again.
                    byte[] buffer = new byte[1024];
                    while (true)
                    {
                        try
                        {
                            // Stop may have come after the exit check above, before this socket
                            // was made: the connection is then left as a dropped one.
                            lock (this)
                            {
                                if (_exitThread)
                                {
                                    closeSocket();
                                    throw new Exception();
                                }
                            }
                            if (!String.IsNullOrEmpty(_message))
                            {
                                // Encoding.Default is the system's default code page: a message
                                // "PING" goes out as five bytes, the last being 13.
                                var data = Encoding.Default.GetBytes(_message + '\r');
                                _sock.Send(data);
                            }
                            // Blocks until data arrives, the peer closes, or the 5000 ms receive
                            // timeout raises a SocketException.
                            int bytesRead = _sock.Receive(buffer);
                            if (bytesRead == 0)
                            {
                                closeSocket();
                                throw new Exception();
                            }

                            // Copies only the bytesRead bytes received, so 12 bytes read give a
                            // 12-byte array that later rounds cannot overwrite.
                            var read = buffer.Take(Math.Min(bytesRead, buffer.Length)).ToArray();

                            // An empty terminal id falls back to Name, which is the address and
                            // port joined by a colon.
                            var terminal = String.IsNullOrEmpty(_terminalId) ? Name : _terminalId;


                            CSU.Call(sender: this, handler: clientDataReceived, args: new ServerDataEventArgs(clientId: Name, typeName: TCPCLIENT, data: read, additional: new ForwardContracts.PluginAdditionalInfo { Terminal = terminal, Address = _address}));
                        }
                        catch (SocketException ex)
                        {
                            // Socket failures such as timeouts or resets raise an error and then a
                            // disconnect. Breaking out sends control straight back to a new
                            // connect.
                            CSU.Call(sender: this, handler: error, args: ex);
                            CSU.Call(sender: this, handler: clientDisconnected, args: new ServerEventArgs(clientId: Name, typeName: TCPCLIENT));
                            break;
                        }
                        catch (Exception)
                        {
                            // Any other exception, including the ones thrown above, raises only a
                            // disconnect, with no error event.
                            CSU.Call(sender: this, handler: clientDisconnected, args: new ServerEventArgs(clientId: Name, typeName: TCPCLIENT));
                            break;
                        }
                        // The sleep runs only after a completed round and is not cut short by
                        // _exitEvent, so Stop may wait up to one interval before Join returns.
                        if (_interval > 0)
                        {
                            Thread.Sleep(_interval);
                        }
                    }
                    continue;
                }
                // Reached only after a failed connect. Returns after 5000 ms, or at once when Stop
                // sets the event.
                _exitEvent.WaitOne(_sleep, false);
            }
        }

        #region IServer Members

        public string Name
        {
            get { return String.Format("{0}:{1}", _address, _port); }
        }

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

        #region IErrorReporter Members

        private ContainingEventHandler<Exception> error;
        public event ContainingEventHandler<Exception> OnError
        {
            add { System.Threading.Interlocked.Exchange(ref error, (ContainingEventHandler<Exception>)System.Delegate.Combine(error, value)); }
            remove { System.Threading.Interlocked.Exchange(ref error, (ContainingEventHandler<Exception>)System.Delegate.Remove(error, value)); }
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Implemented explicitly, so Dispose is reachable only through an IDisposable reference;
        /// TcpClients calls Stop directly.
        /// </summary>
        void IDisposable.Dispose()
        {
            Stop();
        }

        #endregion
    }
}
