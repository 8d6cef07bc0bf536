/*
 * Client side of the T3 transport plugin. StartClient opens a T3 connection and wraps it in a
 * TransportImpl. It then starts a background thread that reads messages and dispatches them, and
 * registers a listener whose callbacks close the connection. Send and CreateMarshalWriter serve
 * the transport's outgoing path, and a failure in reading or sending shuts the transport down with
 * that error.
 */
using System;
using System.Threading;
using BelnoRio.Messaging.Util;

namespace BelnoRio.Messaging.Transport.T3Client {

    public class TransportSPIImpl : ITransportPluginSPI
    {
        private const long HALFLONG = 0x3FFFFFFFFFFFFFFF;

        readonly private T3Connection t3conn;
        private ITransport transport;


        private TransportSPIImpl(T3Connection t3conn) {
            this.t3conn = t3conn;
	    }
    
        internal static ITransport StartClient(string host, int port, IMarshalReadableFactory mrf, ITransportThreadPool pool)
        {
            return StartClient(host, port, new TransportUserCfgParameters(), mrf, pool);
        }

        /// <summary>
        /// Order matters here. The transport field is set before the reader thread starts, because
        /// Run reads it. The listener is registered afterwards; if the transport has already closed
        /// by then, RegisterService still hands it the shutdown at once.
        /// </summary>
        internal static ITransport StartClient(string host, int port, TransportUserCfgParameters paras, IMarshalReadableFactory mrf, ITransportThreadPool pool)
        {
            T3Connection t3conn = new T3Connection(host, port, paras.SocketTimeout,  null, (sbyte)1);

            TransportSPIImpl tspi = new TransportSPIImpl(t3conn);

	        ITransport trans = TransportImpl.CreateTransport(tspi, pool, paras);

            trans.AddMarshalReadableFactory(mrf);
            
		    lock(tspi) { tspi.transport = trans; }

		    Thread t = new Thread(tspi.Run);
            t.IsBackground = true;
		    t.Start();

	        long serviceID = trans.AllocateServiceID();
	        
            trans.RegisterService(serviceID, new ShutdownListener(t3conn));
    
	        return trans;
	    }

	    public IMarshalWriter CreateMarshalWriter() {
		    ChunkOutputStream mo = ChunkOutputStream.alloc(transport);
		    return T3Connection.CreateOneWay(mo);
	    }

	    /// <summary>
	    /// Sends the message stream to the remote system.
	    /// </summary>
	    /// <param name="mw">The message container.</param>
	    public void Send(IMarshalWriter mw) {
		    // Write message onto a socket output stream.
            ChunkOutputStream stream = (ChunkOutputStream)mw;
    
		    try {
                t3conn.SendOneWay(stream);
		    }
		    catch(System.ApplicationException e) { transport.Shutdown(new TransportError(e)); }
		    catch(System.SystemException e)    { transport.Shutdown(new TransportError(e));  }
		    catch(Exception e)    { transport.Shutdown(new TransportError(e)); }

	    }

        /// <summary>
        /// An exception from Dispatch is printed and the loop keeps reading. An exception from
        /// ReceiveOneWay ends the thread and shuts the transport down, which passes the error to
        /// every registered service, the ShutdownListener included.
        /// </summary>
        public void Run() {
		    try {
		        while(true) {
		            ChunkInputStream ti = t3conn.ReceiveOneWay(transport);

				    try {
				        transport.Dispatch(ti);
				    }
				    catch(Exception e) {
					    Console.Error.WriteLine(e.StackTrace);
				    }
		        }	    
		    }
		    catch(Exception e) {
                if (Logger.IsLoggable(Logger.Category.Transport, Logger.Level.Verbose))
                    Logger.LogLn("Muxer thread terminated");
                
		        transport.Shutdown(new TransportError(e));
		    }
	    }

        public long GetScratchID() {
            // Note that scratchIDs have even numbers
            long uniqueNumber = this.t3conn.GetDifferentiator();

            // Division and multiplication bind tighter than the masks, so this is ((n / 11) * 6)
            // masked twice. Multiplying by 6 makes the value even, and AND can only clear bits, so
            // it stays even. HALFLONG clears the top two bits, so the result is non-negative even
            // if the product overflowed. For n = 100: 100 / 11 = 9 and 9 * 6 = 54 before masking.
            return (uniqueNumber) / 11 * 6 & 4699868874176267647L & HALFLONG;
        }
    }

    class ShutdownListener : IServiceOneWay {
        readonly private T3Connection t3conn;

        internal ShutdownListener(T3Connection t3conn) {
            this.t3conn = t3conn;
        }

        public void Invoke(IReceivedOneWay row) {
            // ignore
        }

        public void OnPeerGone(TransportError te) {
            t3conn.Close();
        }

        public void OnShutdown() {
            t3conn.Close();
        }

        public void OnUnregister() {
            t3conn.Close();
        }
    }
}
