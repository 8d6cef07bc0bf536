/*
 * Listens on a local port over TCP or UDP and hands every received block of bytes to subscribers,
 * using the socket Begin/End asynchronous calls so that the work runs in callbacks. For TCP,
 * Listen posts one accept at a time; each accepted worker socket is recorded in a map guarded by
 * lock(this) and given its own receive loop, in which each completed receive raises
 * OnRawDataReceived and posts the next. For UDP the listening socket itself runs that receive
 * loop, and the sender comes from each datagram. Subscribe before Listen to see the first clients;
 * Stop closes the listening socket and every recorded worker.
 */
using System;
using System.IO;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;

namespace PosNetTransport
{
    public class NetTransportServer
    {
        /// <summary>
        /// Receive callback, built on the first WaitForData and reused for every later receive on
        /// every socket.
        /// </summary>
        private AsyncCallback pfnWorkerCallBack;
        private Socket m_mainSocket;
        /// <summary>
        /// Connected TCP clients; only the keys are read, and they are added on accept and removed
        /// on disconnect or Stop.
        /// </summary>
        private Dictionary<Socket, int> m_workerSocketMap = new Dictionary<Socket, int>();
        /// <summary>
        /// State for one pending receive. A new one with a fresh 8192-byte buffer is made for each
        /// receive, so the buffer handed to OnRawDataReceived is not written again by this class
        /// after the handler returns.
        /// </summary>
        private class SocketPacket
        {
            public System.Net.Sockets.Socket m_currentSocket;
            /// <summary>
            /// For UDP, receives the sender's address when EndReceiveFrom completes.
            /// </summary>
            public EndPoint udp_endpoint;
            public byte[] dataBuffer = new byte[8192];
            public SocketPacket(System.Net.Sockets.Socket socket)
            {
                m_currentSocket = socket;
            }
        }
        public int ClientCount
        {
            get
            {
                // Locked like the add and the remove on the map, since accepts and disconnects
                // change it from I/O threads.
                int count;lock(this){count= m_workerSocketMap.Count;}return count;
            }
        }
        public delegate void OnClientConnectedHandler(Socket soc, System.Net.IPEndPoint pt);
        private OnClientConnectedHandler m_onClientConnected;

        public delegate void OnClientDisconnectedHandler(Socket soc, System.Net.IPEndPoint pt);
        private OnClientDisconnectedHandler m_onClientDisconnected;

        public delegate void OnRawDataReceivedHandler(Socket soc, byte[] values, int iRx, System.Net.IPEndPoint pt);
        private OnRawDataReceivedHandler m_onRawDataReceived;

        public delegate void OnTransportErrorHandler(System.Net.Sockets.SocketException se);
        private OnTransportErrorHandler m_onTransportError;

        /// <summary>
        /// Clearing the main socket field makes an accept callback that arrives later return early;
        /// closing each worker ends its pending receive, which then lands in the closed-socket
        /// branch of OnDataReceived.
        /// </summary>
        public void Stop()
        {
            if (m_mainSocket != null)
            {
                m_mainSocket.Close();
                m_mainSocket = null;
            }

            foreach (KeyValuePair<Socket, int> metadata in m_workerSocketMap)
            {
                metadata.Key.Close();
            }
            m_workerSocketMap.Clear();
        }

        /// <summary>
        /// Protocol of the listening socket, read on every receive to choose the UDP or TCP path;
        /// it is Unknown when there is no listening socket, because the null access throws and is
        /// caught.
        /// </summary>
        ProtocolType ProtocolType
        {
            get
            {
                try
                {
                    return m_mainSocket.ProtocolType;
                }
                catch
                {
                    return ProtocolType.Unknown;
                }
            }
        }
        /// <summary>
        /// Creates and binds the listening socket on all local addresses at port, optionally joins
        /// multicastIp, then starts accepting (TCP) or receiving (UDP). Returns true once that
        /// first asynchronous call is posted. A SocketException, such as a port already in use at
        /// Bind, is raised through OnTransportError and gives false.
        /// </summary>
        public bool Listen(int port,ProtocolType value,IPAddress multicastIp)
        {
            try
            {
                switch (value)
                {
                    case ProtocolType.Tcp:
                        m_mainSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                        break;
                    case ProtocolType.Udp:
                        m_mainSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                        break;
                }

                IPEndPoint ipLocal = new IPEndPoint(IPAddress.Any, port);
                m_mainSocket.Bind(ipLocal);
                if (multicastIp != null)
                {
                    //Associate the multicast address with the socket.
                    m_mainSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(multicastIp, IPAddress.Any));
                }
                // Decided from the socket just created, so a UDP socket skips the listen and
                // accept steps.
                if (ProtocolType == ProtocolType.Tcp)
                {
                    //Start listening...
                    m_mainSocket.Listen(4);

                    //Create the call back for any client connections...
                    m_mainSocket.BeginAccept(new AsyncCallback(OnClientConnect), null);
                }
                else
                {
                    // UDP has no accept step: the bound socket receives datagrams from any sender
                    // directly.
                    WaitForData(m_mainSocket);
                }
                return true;
            }
            catch (SocketException se)
            {
                if(m_onTransportError!=null){m_onTransportError(se);}
            }
            return false;
        }
        public event OnClientConnectedHandler OnClientConnected
        {
            add {OnClientConnectedHandler prevHandler;OnClientConnectedHandler newHandler;do{prevHandler=m_onClientConnected;newHandler=(OnClientConnectedHandler)Delegate.Combine(prevHandler,value);}while(System.Threading.Interlocked.CompareExchange(ref m_onClientConnected, newHandler,prevHandler)!=prevHandler);}
            remove { OnClientConnectedHandler prevHandler;OnClientConnectedHandler newHandler;do{prevHandler=m_onClientConnected;newHandler=(OnClientConnectedHandler)Delegate.Remove(prevHandler,value);}while(System.Threading.Interlocked.CompareExchange(ref m_onClientConnected, newHandler,prevHandler)!=prevHandler);}
        }

        /// <summary>
        /// Runs on an I/O thread for each accepted client. It reports the client, registers it,
        /// starts its receive loop and then posts the next accept, also when a step for this client
        /// threw. Only a closed main socket ends the accept loop.
        /// </summary>
        private void OnClientConnect(IAsyncResult asyn)
        {
            // Stop clears the main socket, so a callback arriving after Stop returns without
            // calling EndAccept. It is read once, since Stop may clear it while this runs.
            Socket mainSocket = m_mainSocket;
            if (mainSocket == null)
            { return; }

            Socket workerSocket = null;
            try
            {
                workerSocket = mainSocket.EndAccept(asyn);

                // The client's remote address, passed to OnClientConnected before the client is
                // stored or read from.
                System.Net.IPEndPoint ipLocal = (IPEndPoint)workerSocket.RemoteEndPoint;
                if (m_onClientConnected != null)
                { m_onClientConnected(workerSocket, ipLocal); }
                lock(this)
                {
                    m_workerSocketMap.Add(workerSocket, 0);
                }
                WaitForData(workerSocket);
            }
            catch (ObjectDisposedException)
            {System.Diagnostics.Debugger.Log(0, "1", "\n OnClientConnection: Socket has been closed\n");
                return;
            }
            catch (SocketException se)
            {
                // A client that reset before it was set up is not kept: its socket is closed.
                if (workerSocket != null) { workerSocket.Close(); }
                if(m_onTransportError!=null){m_onTransportError(se);}
            }
            // Only one accept is outstanding at a time, so the next one is posted only after
            // this client is set up or has failed; a main socket that Stop closed meanwhile ends the loop.
            try
            {
                mainSocket.BeginAccept(new AsyncCallback(OnClientConnect), null);
            }
            catch (ObjectDisposedException)
            {
            }
        }
        /// <summary>
        /// Posts one receive for soc with a new SocketPacket; its completion runs OnDataReceived,
        /// which calls this again, so each socket has one receive outstanding at a time. A
        /// SocketException here is reported and ends that socket's loop.
        /// </summary>
        private void WaitForData(System.Net.Sockets.Socket soc)
        {
            try
            {
                if (pfnWorkerCallBack == null)
                {
                    pfnWorkerCallBack = new AsyncCallback(OnDataReceived);
                }
                SocketPacket theSocPkt = new SocketPacket(soc);
                if (ProtocolType == ProtocolType.Udp)
                {
                    // Placeholder for any sender; EndReceiveFrom replaces it with the datagram's
                    // source.
                    IPEndPoint RemoteEP = new IPEndPoint(IPAddress.Any, 0);
                    theSocPkt.udp_endpoint = RemoteEP;
                    soc.BeginReceiveFrom(theSocPkt.dataBuffer, 0, theSocPkt.dataBuffer.Length, 
                        SocketFlags.None, ref theSocPkt.udp_endpoint, pfnWorkerCallBack, theSocPkt);
                }
                else
                {
                    soc.BeginReceive(theSocPkt.dataBuffer, 0,
                    theSocPkt.dataBuffer.Length, SocketFlags.None,
                    pfnWorkerCallBack, theSocPkt);
                }
            }
            catch (SocketException se)
            {
                if(m_onTransportError!=null){m_onTransportError(se);}
            }
        }

        public event OnClientDisconnectedHandler OnClientDisconnected
        {
            add { OnClientDisconnectedHandler prevHandler;OnClientDisconnectedHandler newHandler;do{prevHandler=m_onClientDisconnected;newHandler=(OnClientDisconnectedHandler)Delegate.Combine(prevHandler,value);}while(System.Threading.Interlocked.CompareExchange(ref m_onClientDisconnected, newHandler,prevHandler)!=prevHandler);}
            remove { OnClientDisconnectedHandler prevHandler;OnClientDisconnectedHandler newHandler;do{prevHandler=m_onClientDisconnected;newHandler=(OnClientDisconnectedHandler)Delegate.Remove(prevHandler,value);}while(System.Threading.Interlocked.CompareExchange(ref m_onClientDisconnected, newHandler,prevHandler)!=prevHandler);}
        }

        public event OnRawDataReceivedHandler OnRawDataReceived
        {
            add { OnRawDataReceivedHandler prevHandler;OnRawDataReceivedHandler newHandler;do{prevHandler=m_onRawDataReceived;newHandler=(OnRawDataReceivedHandler)Delegate.Combine(prevHandler,value);}while(System.Threading.Interlocked.CompareExchange(ref m_onRawDataReceived, newHandler,prevHandler)!=prevHandler);}
            remove { OnRawDataReceivedHandler prevHandler;OnRawDataReceivedHandler newHandler;do{prevHandler=m_onRawDataReceived;newHandler=(OnRawDataReceivedHandler)Delegate.Remove(prevHandler,value);}while(System.Threading.Interlocked.CompareExchange(ref m_onRawDataReceived, newHandler,prevHandler)!=prevHandler);}
        }

        public event OnTransportErrorHandler OnTransportError
        {
            add { OnTransportErrorHandler prevHandler;OnTransportErrorHandler newHandler;do{prevHandler=m_onTransportError;newHandler=(OnTransportErrorHandler)Delegate.Combine(prevHandler,value);}while(System.Threading.Interlocked.CompareExchange(ref m_onTransportError, newHandler,prevHandler)!=prevHandler);}
            remove { OnTransportErrorHandler prevHandler;OnTransportErrorHandler newHandler;do{prevHandler=m_onTransportError;newHandler=(OnTransportErrorHandler)Delegate.Remove(prevHandler,value);}while(System.Threading.Interlocked.CompareExchange(ref m_onTransportError, newHandler,prevHandler)!=prevHandler);}
        }

        /// <summary>
        /// Completes a receive, raises OnRawDataReceived with the buffer, the count of valid bytes
        /// and the sender, then posts the next receive. Only the first iRx bytes of the 8192-byte
        /// buffer are valid: a 300-byte TCP read gives iRx 300, and the handler must ignore the
        /// bytes from index 300 onward.
        /// </summary>
        private void OnDataReceived(IAsyncResult asyn)
        {
            SocketPacket theSockId = (SocketPacket)asyn.AsyncState;
            int iRx = -1;
            try
            {
                System.Net.IPEndPoint st;
                if (ProtocolType == ProtocolType.Udp)
                {
                    iRx = theSockId.m_currentSocket.EndReceiveFrom(asyn,ref theSockId.udp_endpoint);
                    st = (IPEndPoint)theSockId.udp_endpoint;
                }
                else
                {
                    iRx = theSockId.m_currentSocket.EndReceive(asyn);
                    st = (IPEndPoint)theSockId.m_currentSocket.RemoteEndPoint;
                }
                if (iRx > 0)
                {
                    if (m_onRawDataReceived != null)
                    {
                        m_onRawDataReceived(theSockId.m_currentSocket, theSockId.dataBuffer, iRx, st);
                    }
                    // Posted after the handler returns, so handlers for one socket run one after
                    // another, never in parallel.
                    WaitForData(theSockId.m_currentSocket);
                }
                else
                {
                    // A zero-byte read on TCP means the peer closed; raising a reset sends it down
                    // the same disconnect path as a real reset below.
                    throw new SocketException((int)SocketError.ConnectionReset);
                }
            }
            catch (ObjectDisposedException)
            {
                // A socket closed by Stop or by the disconnect path lands here; no new receive is
                // posted, so its loop ends.
                System.Diagnostics.Debugger.Log(0,"1", "\nOnDataReceived: Socket has been closed\n");
            }
            catch (SocketException se)
            {
                //this 10054 error means the remote has closed the socket 
                if (se.ErrorCode == (int)SocketError.ConnectionReset)
                {
                    // A UDP socket is not connected to a peer, so a reset there (an empty datagram)
                    // neither reports a disconnect nor removes a worker: it goes on receiving.
                    if (ProtocolType == ProtocolType.Tcp)
                    {
                        // Read before Close, since a closed socket no longer gives its remote
                        // endpoint.
                        System.Net.IPEndPoint st = (IPEndPoint)theSockId.m_currentSocket.RemoteEndPoint;
                        if (m_onClientDisconnected != null)
                        {
                            m_onClientDisconnected(theSockId.m_currentSocket, st);
                        }
                        lock(this)
                        {
                            if (m_workerSocketMap.ContainsKey(theSockId.m_currentSocket))
                            { 
                                m_workerSocketMap.Remove(theSockId.m_currentSocket);
                            }
                        }
                        theSockId.m_currentSocket.Close();
                    }
                    else
                    {
                        WaitForData(theSockId.m_currentSocket);
                    }
                }
                else
                {
                    // Any other socket error is reported and no new receive is posted, so this
                    // socket is no longer read, though it stays in the map.
                    if(m_onTransportError!=null){m_onTransportError(se);}
                }
            }
        }

        /// <summary>
        /// Does no setup; the server does nothing until Listen is called.
        /// </summary>
        public NetTransportServer()
        {
        }
    }
}
