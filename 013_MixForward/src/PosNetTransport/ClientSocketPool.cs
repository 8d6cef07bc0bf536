/*
 * Keeps one outgoing connection per distinct IP and port, and routes byte sends to those
 * connections by terminal id. Add creates the connection on first use of an endpoint, starts it
 * connecting and records the terminal on it; later Adds for the same endpoint only add terminals.
 * Lifecycle events from each connection are forwarded through the pool's own events, and Send
 * reports failures through OnSendError. The dictionary of connections is shared by Add, Send,
 * PingTime and Close, and Close empties it, so an Add after Close builds fresh connections.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Generic;
using System.Linq;

namespace PosNetTransport
{
    public class ClientSocketPool
    {
        /// <summary>
        /// Dictionary key for an endpoint. Equality and hashing both go through the "ip:port" text,
        /// so two keys match when ip and port are equal as given; a host name and its numeric
        /// address, for example, give two separate entries.
        /// </summary>
        private class ConnectInfo
        {
            public int port { get; set; }
            public string ip { get; set; }

            public override int GetHashCode()
            {
                return ToString().GetHashCode();
            }
            public override bool Equals(object obj)
            {
                ConnectInfo v = obj as ConnectInfo;
                if (v == null)
                {
                    return false;
                }

                // Equal text gives equal hash codes, so the same ip and port always find the
                // existing entry.
                return GetHashCode() == obj.GetHashCode();
            }
            public override string ToString()
            {
                return ip + ":" + port;
            }
        }

        /// <summary>
        /// One connection per endpoint key; each value is created and subscribed in getSocket and
        /// removed only by Close.
        /// </summary>
        private readonly Dictionary<ConnectInfo, ClientSocket> m_socks =
            new Dictionary<ConnectInfo, ClientSocket>();

        private int _pingTime;
        /// <summary>
        /// The setter pushes the value to connections that already exist; connections created later
        /// are given it in getSocket.
        /// </summary>
        public int PingTime
        {
            get { return _pingTime; }
            set
            {
                _pingTime = value;
                foreach (ClientSocket sock in m_socks.Values)
                {
                    sock.PingTime = _pingTime;
                }
            }
        }

        /// <summary>
        /// Returns the existing connection for the endpoint or creates one. A new connection gets
        /// the current ping time and the forwarding handlers before it is stored and told to
        /// connect, so the start of connecting is already routed to OnBeginConnect. An existing
        /// connection is returned as is, with no new connect call.
        /// </summary>
        private void getSocket(string _ip, int _port, out ClientSocket sock)
        {
            ConnectInfo key = new ConnectInfo
            {
                ip = _ip,
                port = _port
            };
            if (!m_socks.TryGetValue(key, out sock))
            {
                sock = new ClientSocket(_ip, _port);
                sock.PingTime = _pingTime;
                sock.OnBeginConnect += OnBeginConnect_Sock;
                sock.OnConnected += OnConnected_Sock;
                sock.OnDisconnected += OnDisconnected_Sock;
                sock.OnConnectError += OnClientConnectError_Sock;
                // Stored before AsynConnect, so a second Add for the same endpoint finds this
                // entry instead of opening another connection.
                m_socks[key] = sock;
                sock.AsynConnect();
            }
        }
        /// <summary>
        /// Registers a terminal id on the connection for ip and port. Example: Add of T1 and then
        /// T2, both for host H on port 9000, leaves one connection that carries both terminals, and
        /// a Send for either id goes to it.
        /// </summary>
        public void Add(string id, string ip, int port)
        {
            ClientSocket sock = null;
            getSocket(ip, port, out sock);
            if (sock != null)
            {
                sock.AddTerminal(id);
            }
        }
        public delegate void OnBeginConnectHandler(Socket soc, string ip, int port);

        public delegate void OnConnectErrorHandler(Socket soc, string ip, int port, System.Exception e);

        public delegate void OnConnectedHandler(Socket soc, string ip, int port);

        public delegate void OnDisconnectedHandler(Socket soc, string ip, int port, System.Exception e);

        private OnBeginConnectHandler m_onBeginConnect;

        private OnConnectedHandler m_onConnected;

        private OnDisconnectedHandler m_onDisconnected;

        private OnConnectErrorHandler m_onConnectError;

        public event OnBeginConnectHandler OnBeginConnect
        {
            // Subscribing uses a compare-and-swap loop: read the current delegate, combine it with
            // the new handler, and store the result only if the field still holds what was read,
            // otherwise retry. Two threads subscribing at once therefore never lose either
            // handler. Every add and remove below works the same way.
            add { OnBeginConnectHandler prevHandler;OnBeginConnectHandler newHandler;do{prevHandler=m_onBeginConnect;newHandler=(OnBeginConnectHandler)Delegate.Combine(prevHandler,value);}while(System.Threading.Interlocked.CompareExchange(ref m_onBeginConnect, newHandler,prevHandler)!=prevHandler);}
            remove {OnBeginConnectHandler prevHandler;OnBeginConnectHandler newHandler;do{prevHandler=m_onBeginConnect;newHandler=(OnBeginConnectHandler)Delegate.Remove(prevHandler,value);}while(System.Threading.Interlocked.CompareExchange(ref m_onBeginConnect, newHandler,prevHandler)!=prevHandler);}
        }

        public event OnConnectedHandler OnConnected
        {
            add { OnConnectedHandler prevHandler;OnConnectedHandler newHandler;do{prevHandler=m_onConnected;newHandler=(OnConnectedHandler)Delegate.Combine(prevHandler,value);}while(System.Threading.Interlocked.CompareExchange(ref m_onConnected, newHandler,prevHandler)!=prevHandler);}
            remove { OnConnectedHandler prevHandler;OnConnectedHandler newHandler;do{prevHandler=m_onConnected;newHandler=(OnConnectedHandler)Delegate.Remove(prevHandler,value);}
            while(System.Threading.Interlocked.CompareExchange(ref m_onConnected, newHandler,prevHandler)!=prevHandler);}
        }

        public event OnDisconnectedHandler OnDisconnected
        {
            add { OnDisconnectedHandler prevHandler;OnDisconnectedHandler newHandler;do{prevHandler=m_onDisconnected;newHandler=(OnDisconnectedHandler)Delegate.Combine(prevHandler,value);}while(System.Threading.Interlocked.CompareExchange(ref m_onDisconnected, newHandler,prevHandler)!=prevHandler);}
            remove { OnDisconnectedHandler prevHandler;OnDisconnectedHandler newHandler;do{prevHandler=m_onDisconnected;newHandler=(OnDisconnectedHandler)Delegate.Remove(prevHandler,value);}while(System.Threading.Interlocked.CompareExchange(ref m_onDisconnected, newHandler,prevHandler)!=prevHandler);}
        }

        public event OnConnectErrorHandler OnConnectError
        {
            add { OnConnectErrorHandler prevHandler;OnConnectErrorHandler newHandler;do{prevHandler=m_onConnectError;newHandler=(OnConnectErrorHandler)Delegate.Combine(prevHandler,value);}while(System.Threading.Interlocked.CompareExchange(ref m_onConnectError, newHandler,prevHandler)!=prevHandler);}
            remove { OnConnectErrorHandler prevHandler;OnConnectErrorHandler newHandler;do{prevHandler=m_onConnectError;newHandler=(OnConnectErrorHandler)Delegate.Remove(prevHandler,value);}while(System.Threading.Interlocked.CompareExchange(ref m_onConnectError, newHandler,prevHandler)!=prevHandler);}
        }
        /// <summary>
        /// Forwards a connection error from any pooled connection to the pool's subscribers;
        /// nothing is raised when there are none. The private forwarders below do the same for
        /// their events.
        /// </summary>
        public void OnClientConnectError_Sock(Socket soc, string ip, int port, System.Exception e)
        {
            if (m_onConnectError != null)
            {
                m_onConnectError(soc, ip, port, e);
            }
        }
        private void OnBeginConnect_Sock(Socket soc, string ip, int port)
        {
            if (m_onBeginConnect != null)
            {
                m_onBeginConnect(soc, ip, port);
            }
        }

        private void OnConnected_Sock(Socket soc, string ip, int port)
        {
            if (m_onConnected != null)
            {
                m_onConnected(soc, ip, port);
            }
        }

        private void OnDisconnected_Sock(Socket soc, string ip, int port, System.Exception e)
        {
            if (m_onDisconnected != null)
            {
                m_onDisconnected(soc, ip, port, e);
            }
        }

        public delegate void OnSendErrorHandler(string str);

        public delegate void OnTrySendHandler(string id);

        private OnSendErrorHandler m_onSendError;

        private OnTrySendHandler m_onTrySend;

        public event OnSendErrorHandler OnSendError
        {
            add { OnSendErrorHandler prevHandler;OnSendErrorHandler newHandler;do{prevHandler=m_onSendError;newHandler=(OnSendErrorHandler)Delegate.Combine(prevHandler,value);}while(System.Threading.Interlocked.CompareExchange(ref m_onSendError, newHandler,prevHandler)!=prevHandler);}
            remove { OnSendErrorHandler prevHandler;OnSendErrorHandler newHandler;do{prevHandler=m_onSendError;newHandler=(OnSendErrorHandler)Delegate.Remove(prevHandler,value);}while(System.Threading.Interlocked.CompareExchange(ref m_onSendError, newHandler,prevHandler)!=prevHandler);}
        }

        public event OnTrySendHandler OnTrySend
        {
            add { OnTrySendHandler prevHandler;OnTrySendHandler newHandler;do{prevHandler=m_onTrySend;newHandler=(OnTrySendHandler)Delegate.Combine(prevHandler,value);}while(System.Threading.Interlocked.CompareExchange(ref m_onTrySend, newHandler,prevHandler)!=prevHandler);}
            remove { OnTrySendHandler prevHandler;OnTrySendHandler newHandler;do{prevHandler=m_onTrySend;newHandler=(OnTrySendHandler)Delegate.Remove(prevHandler,value);}while(System.Threading.Interlocked.CompareExchange(ref m_onTrySend, newHandler,prevHandler)!=prevHandler);}
        }

        /// <summary>
        /// Sends to every connection that claims the terminal. Each failing connection raises its
        /// own error. Any single success makes the whole result true.
        /// </summary>
        public bool Send(string id, Byte[] value)
        {
            // Raised first, before any connection is tried, with the id as given.
            if (m_onTrySend != null)
            {
                m_onTrySend(id);
            }
            bool sentAny = false;
            foreach (var item in m_socks)
            {
                ClientSocket csocket = item.Value;
                // A connection that does not claim the id is skipped silently; only claiming
                // connections can produce a "No connection" error.
                if (csocket != null && csocket.IsSupportTerminal(id))
                {
                    bool sent = false;
                    // A disconnected connection is not sent to; it counts as a failure and gets
                    // the same error text as a send that returned false.
                    if (item.Value.IsConnected)
                    {
                        sent = item.Value.Send(value);
                        if (sent)
                        {
                            sentAny = true;
                        }
                    }
                    if (!sent)
                    {
                        string noConnection = string.Format("No connection with {0}:{1} for terminal '{2}'", item.Value.IpAddress, item.Value.Port, id);
                        if (m_onSendError != null)
                        {
                            m_onSendError(noConnection);
                        }
                    }
                }
            }

            // The wildcard id "*" never raises the no-destination error. Example: id A with two
            // claiming connections, one down and one sending, gives one "No connection" error and
            // returns true; if both are down, it gives two such errors plus "don't have
            // destination" and returns false.
            if (id != "*" && !sentAny)
            {
                string noDestination = string.Format("Terminal '{0}' don't have destination!", id);
                if (m_onSendError != null)
                {
                    m_onSendError(noDestination);
                }
            }
            return sentAny;
        }
        /// <summary>
        /// Unsubscribes the pool's handlers listed below and closes every connection, then empties
        /// the pool; after this, PingTime reaches no connection and Send for any id but "*" raises
        /// the no-destination error and returns false until Add builds new ones.
        /// </summary>
        public void Close()
        {
            foreach (var item in m_socks.Select((x) => { return x.Value; }))
            {
                item.OnBeginConnect -= OnBeginConnect_Sock;
                item.OnConnected -= OnConnected_Sock;
                item.OnDisconnected -= OnDisconnected_Sock;
                item.Close();
            }
            m_socks.Clear();
        }
    }
}
