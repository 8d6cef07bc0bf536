/*
 * Keeps a TCP client connection to one IPv4 endpoint alive on a background thread and writes bytes
 * over it. AsynConnect creates the socket and starts ThreadMethod. That thread retries every five
 * seconds while disconnected, and while connected it sends a ping block whenever no Send has
 * completed within the ping interval. Send and the thread's socket replacement both lock on the
 * instance, so a write never runs against a socket being swapped. m_hSendEvent tells the ping wait
 * that traffic flowed, and m_hExitEvent cuts waits short. Close sets the exit flag, shuts the
 * socket, wakes both events and joins the thread. A terminal set records which terminal ids this
 * endpoint accepts, with "*" accepting all.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;

using System.Threading;
using System.Text;
using System.Net.Sockets;
using System.Net;

namespace PosNetTransport
{
    class ClientSocket
    {
        /// <summary>
        /// Each handler gets the current socket and the endpoint address and port; the disconnect
        /// and connect-error handlers also get the exception.
        /// </summary>
        public delegate void OnBeginConnectHandler (Socket soc, String ip, int port);
        public delegate void OnConnectedHandler (Socket soc, String ip, int port);
        public delegate void OnDisconnectedHandler (Socket soc, String ip, int port, Exception e);
        public delegate void OnConnectErrorHandler (Socket soc, String ip, int port, Exception e);
        /// <summary>
        /// Replaced under lock(this) on each reconnect attempt, so a reference read outside the
        /// lock may be an older socket.
        /// </summary>
        Socket m_sock;
        Thread m_ConnectThread;
        /// <summary>
        /// 0 while the thread should run and 1 after Close; it is written with Interlocked and
        /// polled by ThreadMethod's loop.
        /// </summary>
        long m_ExitThread;

        IPAddress m_ipAddress;
        int m_nport;
        /// <summary>
        /// Milliseconds to wait after a failed connect before the next attempt.
        /// </summary>
        int m_nSleep = 5000;

        /// <summary>
        /// Milliseconds of send silence before a ping is sent; a value of 0 or less turns pings
        /// off.
        /// </summary>
        int m_nPingTime = 10000;

        HashSet<String> m_terminals = new HashSet<String>();
        /// <summary>
        /// Once true it stays true, and AddTerminal then ignores further ids.
        /// </summary>
        bool m_sendAllTerminals;

        event OnBeginConnectHandler m_onBeginConnect;
        event OnConnectedHandler m_onConnected;
        event OnDisconnectedHandler m_onDisconnected;
        event OnConnectErrorHandler m_onConnectError;
        /// <summary>
        /// Set by Close so that the retry and idle waits in ThreadMethod end early.
        /// </summary>
        AutoResetEvent m_hExitEvent;
        /// <summary>
        /// Set after each complete Send and by Close; the ping wait treats a signal as recent
        /// traffic.
        /// </summary>
        AutoResetEvent m_hSendEvent;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="ip">Destination IP address</param>
        /// <param name="port">Destination port</param>
        /// <returns>nothing</returns>
        public ClientSocket(String ip, int port)
        {
            // IPAddress.Parse throws for a malformed address, and nothing connects until
            // AsynConnect.
            m_ipAddress = IPAddress.Parse(ip);
            m_nport = port;

            m_hExitEvent = new AutoResetEvent(false);
            m_hSendEvent = new AutoResetEvent(false);
        }

        public int PingTime
        {
            // Takes seconds and stores milliseconds, so a value of 30 gives 30000, and 0 turns
            // pings off.
            set { m_nPingTime = value * 1000; }
        }

        public string IpAddress
        {
            get { return m_ipAddress.ToString(); }
        }

        public int Port
        {
            get { return m_nport; }
        }

        /// <summary>
        /// "*" switches to accepting every terminal and empties the set. For example, adding "1",
        /// "2", "*" and then "3" leaves all terminals accepted and the set empty.
        /// </summary>
        public void AddTerminal(string terminal)
        {
            if (!m_sendAllTerminals)
            {
                if (terminal == "*")
                {
                    m_sendAllTerminals = true;
                    m_terminals.Clear();
                }
                else
                    m_terminals.Add(terminal);
            }
        }

        /// <summary>
        /// Checking if current terminal is able to get data from port
        /// </summary>
        /// <param name="terminal">Terminal number</param>
        /// <returns>TRUE if terminal have right to get data from port, FALSE if otherwice</returns>
        public bool IsSupportTerminal(string terminal)
        {
            // Ids are matched by the set's default string comparer, which is exact and
            // case-sensitive.
            return m_sendAllTerminals || m_terminals.Contains(terminal);
        }

        /// <summary>
        /// IsConnected
        /// </summary>
        /// <returns>bool</returns>
        public bool IsConnected
        {
            get
            {
                lock (this)
                {
                    // Socket.Connected reflects the outcome of the last socket operation, not a
                    // live check of the link.
                    return m_sock.Connected;
                }
            }
        }

        /// <summary>
        /// Send
        /// </summary>
        /// <param name="buffer">buffer</param>
        /// <returns>bool</returns>
        public Boolean Send(byte[] buffer)
        {
            
            // The lock keeps ThreadMethod from swapping the socket mid-write and keeps concurrent
            // sends from interleaving their bytes.
            lock (this)
            {
                if (m_sock != null)
                {
                    int nBufLen = buffer.Length;
                    int nBytesWrite = 0;

                    // Socket.Send may write fewer bytes than asked, so the offset advances until
                    // all are out; a 1000-byte buffer with 600 written first sends the last 400
                    // from offset 600.
                    do
                    {
                        try
                        {
                            nBytesWrite += m_sock.Send(buffer, nBytesWrite, nBufLen - nBytesWrite, SocketFlags.None);
                        }
                        catch (ObjectDisposedException)
                        {
                            // A closed socket ends the send quietly, without raising
                            // OnDisconnected.
                            Debugger.Log(0, "1", "\n Send: Socket has been closed\n");
                            return false;
                        }
                        catch (SocketException e)
                        {
                            // Transient errors wait 30 ms and retry the remaining bytes. Any other
                            // error raises OnDisconnected and returns false without closing the
                            // socket, and ThreadMethod reconnects once the socket reports that it
                            // is not connected.
                            if (e.SocketErrorCode == SocketError.WouldBlock ||
                                e.SocketErrorCode == SocketError.IOPending ||
                                e.SocketErrorCode == SocketError.NoBufferSpaceAvailable)
                            {
                                Thread.Sleep(30);
                            }
                            else
                            {
                                if (m_onDisconnected != null)
                                {
                                    m_onDisconnected(m_sock, m_ipAddress.ToString(), m_nport, e);
                                }
                                return false;
                            }
                        }
                    }
                    while (nBytesWrite < nBufLen);
                    // Signalling a completed send restarts the ping timer in ThreadMethod, so
                    // pings go out only after a full interval of silence.
                    m_hSendEvent.Set();
                    return true;
                }
            }
            // Reached when no socket exists yet, before AsynConnect.
            return false;
        }

        /// <summary>
        /// Send bytes from string
        /// </summary>
        /// <param name="value">Value in string form</param>
        /// <returns>Send result</returns>
        public Boolean SendText(String value)
        {
            // Uses Encoding.Default, so the bytes sent depend on the running platform's default
            // encoding.
            byte[] buffer = Encoding.Default.GetBytes(value);
            return Send(buffer);
        }

        /// <summary>
        /// Close
        /// </summary>
        /// <returns>none</returns>
        public void Close()
        {
            // Does nothing when no thread is running, so repeated calls are harmless.
            if (m_ConnectThread != null)
            {
                // The flag is set before taking the lock, so a reconnect step waiting on the lock
                // sees it and stops instead of creating a new socket.
                Interlocked.Exchange(ref m_ExitThread, 1);
                lock (this)
                {
                    if (m_sock != null)
                    {
                        if (m_sock.Connected)
                        {
                            // Shutdown runs only on a connected socket because it throws on one
                            // that is not connected.
                            m_sock.Shutdown(SocketShutdown.Both);
                        }
                        m_sock.Close();
                    }
                }
                // Waking both events lets the thread leave a ping or retry wait at once and
                // recheck the exit flag before Join waits for it to end.
                m_hSendEvent.Set();
                m_hExitEvent.Set();
                m_ConnectThread.Join();
                // Clearing the thread lets a later AsynConnect start a new one.
                m_ConnectThread = null;
            }
        }


        /// <summary>
        /// Starts the background thread only if none is running and returns at once; the connection
        /// outcome is reported through OnBeginConnect, OnConnected and OnConnectError.
        /// </summary>
        public void AsynConnect()
        {
            if (m_ConnectThread == null)
            {
                Interlocked.Exchange(ref m_ExitThread, 0);
                m_sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                m_ConnectThread = new Thread(new ThreadStart(ThreadMethod));
                m_ConnectThread.Name = string.Format("Thread #{0}:{1}", IpAddress.ToString(), m_nport); 
                m_ConnectThread.Start();
            }
        }

        /// <summary>
        /// OnBeginConnect
        /// </summary>
        public event OnBeginConnectHandler OnBeginConnect
        {
            // Lock-free add: read the current delegate, combine, and store only if no other thread
            // changed the field in between, otherwise retry; the other three events use the same
            // compare-and-swap pattern.
            add
            {
                OnBeginConnectHandler original;
                OnBeginConnectHandler combined;
                do
                {
                    original = this.m_onBeginConnect;
                    combined = (OnBeginConnectHandler)System.Delegate.Combine(original, value);
                }
                while (Interlocked.CompareExchange(ref this.m_onBeginConnect, combined, original) != original);
            }

            // Same retry loop as add, but it removes the handler from the delegate that was read.
            remove
            {
                OnBeginConnectHandler original;
                OnBeginConnectHandler removed;
                do
                {
                    original = this.m_onBeginConnect;
                    removed = (OnBeginConnectHandler)System.Delegate.Remove(original, value);
                }
                while (Interlocked.CompareExchange(ref this.m_onBeginConnect, removed, original) != original);
            }
        }

        /// <summary>
        /// OnConnected
        /// </summary>
        public event OnConnectedHandler OnConnected
        {
            add
            {
                OnConnectedHandler original;
                OnConnectedHandler combined;
                do
                {
                    original = this.m_onConnected;
                    combined = (OnConnectedHandler)System.Delegate.Combine(original, value);
                }
                while (Interlocked.CompareExchange(ref this.m_onConnected, combined, original) != original);
            }

            remove
            {
                OnConnectedHandler original;
                OnConnectedHandler removed;
                do
                {
                    original = this.m_onConnected;
                    removed = (OnConnectedHandler)System.Delegate.Remove(original, value);
                }
                while (Interlocked.CompareExchange(ref this.m_onConnected, removed, original) != original);
            }
        }

        /// <summary>
        /// OnDisconnected
        /// </summary>
        public event OnDisconnectedHandler OnDisconnected
        {
            add
            {
                OnDisconnectedHandler original;
                OnDisconnectedHandler combined;
                do
                {
                    original = this.m_onDisconnected;
                    combined = (OnDisconnectedHandler)System.Delegate.Combine(original, value);
                }
                while (Interlocked.CompareExchange(ref this.m_onDisconnected, combined, original) != original);
            }

            remove
            {
                OnDisconnectedHandler original;
                OnDisconnectedHandler removed;
                do
                {
                    original = this.m_onDisconnected;
                    removed = (OnDisconnectedHandler)System.Delegate.Remove(original, value);
                }
                while (Interlocked.CompareExchange(ref this.m_onDisconnected, removed, original) != original);
            }
        }

        /// <summary>
        /// OnConnectError
        /// </summary>
        public event OnConnectErrorHandler OnConnectError
        {
            add
            {
                OnConnectErrorHandler original;
                OnConnectErrorHandler combined;
                do
                {
                    original = this.m_onConnectError;
                    combined = (OnConnectErrorHandler)System.Delegate.Combine(original, value);
                }
                while (Interlocked.CompareExchange(ref this.m_onConnectError, combined, original) != original);
            }

            remove
            {
                OnConnectErrorHandler original;
                OnConnectErrorHandler removed;
                do
                {
                    original = this.m_onConnectError;
                    removed = (OnConnectErrorHandler)System.Delegate.Remove(original, value);
                }
                while (Interlocked.CompareExchange(ref this.m_onConnectError, removed, original) != original);
            }
        }

        private void ThreadMethod()
        {
            /*
             * Следим за потоком соединения
             */
            IPEndPoint remote = new IPEndPoint(m_ipAddress, m_nport);
            // The format fills {0:s} with the sortable date-time and {1:D3} with the milliseconds
            // padded to three digits, so millisecond 7 becomes "007".
            string sPingFunctionNumber = "<TransactionBlock>\n" +
                  "<FunctionNumber>77777</FunctionNumber>\n" +
                  "<DateTime>{0:s}.{1:D3}</DateTime>\n" +
                "</TransactionBlock>\n";
            // The loop polls the flag between steps and ends after Close sets it.
            while (m_ExitThread == 0)
            {


                if (!m_sock.Connected)
                {
                    //пытаемся установить соединение
                    try
                    {
                        // Raised before the socket is replaced, so handlers receive the previous
                        // socket.
                        if (m_onBeginConnect != null)
                        {
                            m_onBeginConnect(m_sock, m_ipAddress.ToString(), m_nport);
                        }

                        lock (this)
                        {
                            // Close may have run since the loop's check: no new socket is made then.
                            if (Interlocked.Read(ref m_ExitThread) != 0)
                                break;
                            try
                            {
                                m_sock.Close();
                                m_sock = null;

                            }
                            catch (Exception exc)
                            {
                                Debugger.Log(0, "1", exc.Message);
                            }
                            m_sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                        }

                        // Connect blocks outside the lock, so Send and Close are not held up; if
                        // Close closes this socket meanwhile, Connect throws and the catch path
                        // ends the loop.
                        m_sock.Connect(remote);

                        if (m_onConnected != null)
                        {
                            m_onConnected(m_sock, m_ipAddress.ToString(), m_nport);
                        }
                    }
                    catch (Exception e)
                    {
                        // unable to connect
                        if (m_onConnectError != null)
                        {
                            // Any failure, including one thrown by a handler, is reported here
                            // before waiting m_nSleep or until Close sets the exit event.
                            m_onConnectError(m_sock, m_ipAddress.ToString(), m_nport, e);
                        }
                        m_hExitEvent.WaitOne(m_nSleep, false);
                    }
                }
                else if (m_nPingTime > 0 && !m_hSendEvent.WaitOne(m_nPingTime, false))
                {
                    // Reached when connected with pings on and no send was signalled for
                    // m_nPingTime; at 10000 ms, ten silent seconds trigger a ping.
                    DateTime time = DateTime.Now;
                    SendText(string.Format(sPingFunctionNumber, time, time.Millisecond));
                    // Clears the signal set by the ping's own Send, so the next wait needs a fresh
                    // send to postpone the next ping.
                    m_hSendEvent.Reset();
                }
                else
                {
                    // Reached when pings are off or a send was just signalled; the short wait
                    // keeps the loop from spinning, and Close can still wake it.
                    m_hExitEvent.WaitOne(100, false);
                }

            }
        }
    }
}
