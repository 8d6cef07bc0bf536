/*
 * Carries marshalled messages over TCP in frames that start with a 32-byte header whose first 4
 * bytes hold the total frame size, big-endian. CreateMarshalWriter hands out a buffer already
 * positioned past the header, and Send patches in the size and writes the frame. A background
 * thread per connection runs Recv and passes each frame to the transport's Dispatch.
 * PlainSocketServer accepts connections and gives each its own PlainSocket, sharing the server's
 * Stats and thread pool.
 */
using System;
using System.IO;
using System.Threading;
using System.Net;
using System.Net.Sockets;

namespace BelnoRio.Messaging.Transport.Socketplugin
{
	public class PlainSocket : ITransportPluginSPI
	{
		internal const int HEADER_SIZE = 32;
		internal const int HEADER_SIZE_POS = 0; /*Integer*/

		BinaryReader istrm;
		BinaryWriter ostrm;
		bool started;
		readonly Stats stats;
		readonly ITransport transport;
		readonly IMarshalReadableFactory marshalReadableFactory;
		readonly ITransportThreadPool pool;

		internal PlainSocket(Stats stats, IMarshalReadableFactory mrf, ITransportThreadPool pool, TransportUserCfgParameters paras)
		{
			this.stats = stats;
			this.marshalReadableFactory = mrf;
			this.pool = pool;

			transport = TransportImpl.CreateTransport(this, pool, paras);
			transport.AddMarshalReadableFactory( mrf);
		}

		internal PlainSocket( Stats stats, IMarshalReadableFactory mrf, ITransportThreadPool pool)
			: this( stats, mrf, pool, new TransportUserCfgParameters())
		{
		}

		public override string ToString()
		{
			return "PlainSocket";
		}
		
		internal static ITransport StartClient( string host, int port, IMarshalReadableFactory mrf, ITransportThreadPool pool)
		{
			return StartClient( host, port, new TransportUserCfgParameters(), mrf, pool);
		}
	
		/// <summary>
		/// TcpClient connects before Start, so a failed connect throws here and no reader thread
		/// starts.
		/// </summary>
		internal static ITransport StartClient( string host, int port, TransportUserCfgParameters paras, IMarshalReadableFactory mrf, ITransportThreadPool pool) {
			PlainSocket tr = new PlainSocket( new Stats("Client"), mrf, pool, paras);
			tr.Start( new TcpClient( host, port));
			return tr.transport;
		}

		internal static void StartServer(int port, ITransportThreadPool pool) {
			PlainSocketServer t = new PlainSocketServer( port, null, pool);
			Thread th = new Thread(new ThreadStart( t.Run));
			th.IsBackground = true;
			th.Start();
		}

		public long GetScratchID()
		{
			return -1;
		}

		public IMarshalWriter CreateMarshalWriter()
		{
			try {
				ChunkOutputStream os = ChunkOutputStream.alloc(transport);
				os.Reposition(HEADER_SIZE);
				return os;
			} catch(Exception ex) {
				throw new ApplicationException( ex.ToString());
			}
		}

		/// <summary>
		/// Start may run once per instance; reader and writer wrap the same NetworkStream, and the
		/// background thread does not keep the process alive.
		/// </summary>
		internal void Start(TcpClient socket)
		{
			if (started) {
				throw new ApplicationException();
			}
			started = true;
			istrm = new BinaryReader(socket.GetStream());
			ostrm = new BinaryWriter(socket.GetStream());

			Thread t = new Thread(new ThreadStart( Run));
			t.IsBackground = true;
			t.Start();
		}

		/// <summary>
		/// Exceptions from Dispatch are printed and the loop goes on; any failure in Recv ends the
		/// loop and shuts the transport down.
		/// </summary>
		public void Run()
		{
			try {
				while (true) { 
					ChunkInputStream recvd = Recv();
					// The position is still 0 after Recv, so this skips the 32-byte header; Skip
					// clamps, so a shorter frame leaves the position at its end.
					recvd.Skip( PlainSocket.HEADER_SIZE - recvd.InMemStream.Position);

					try {
						transport.Dispatch(recvd);
					} catch(Exception ex) {
						Console.Error.WriteLine(ex.StackTrace);
					}
				}
			} catch (Exception ex) {
				transport.Shutdown(new TransportError( ex)); 
			}
		}

		/// <summary>
		/// The lock keeps frames from interleaving on the socket. Example: a 20-byte payload makes
		/// the stream 52 bytes long, so 52 is written at offset 0 and all 52 bytes are sent.
		/// </summary>
		public void Send(IMarshalWriter mw)
		{
			lock(this){
				ChunkOutputStream cos = (ChunkOutputStream)mw;
				int size = (int)cos.Size();
				cos.Reposition( 0 );
				cos.WriteInt( size );//size of buffer
				cos.Reposition( size );
				try {
					ostrm.Write(cos.OutMemStream.ToArray());
					ostrm.Flush();
					stats.IncSend(size);
				} catch(Exception ex) {
					transport.Shutdown(new TransportError( ex)); 
				}
				// The buffer is closed after the write whether or not the write failed.
				cos.InternalClose();
			}
		}

		ChunkInputStream Recv()
		{
			int lenPayloadHeader = 4;
			int amount = 0;
			byte[] temp = new byte[4];

			int size = 0;
			int i;
			for( i = 0 ; i < 4; i++){
				temp[i] = istrm.ReadByte();
				size = size << 8 | temp[i]; // big-endian, as Send's WriteInt writes it
			}

			// A size below 4 cannot even cover the size field itself.
			if (size < lenPayloadHeader) {
				throw new IOException("Invalid message size: " + size);
			}

			// first 4 bytes are the size
			// anything else that is not header is message payload
			ChunkInputStream ucontext = ChunkInputStream.alloc( transport, size);
			Array.Copy( temp, 0, ucontext.MemBuf, 0, temp.Length);

			int restOfTheData = size - lenPayloadHeader;
 			// Reads the size minus 4 remaining bytes; BinaryReader.Read may return fewer than
 			// asked, so this loops. For size 52 it fills bytes 4..51.
 			while ((restOfTheData - amount) > 0) {
				int read = istrm.Read(ucontext.MemBuf, lenPayloadHeader + amount, restOfTheData - amount);
				if (read <= 0) {
					throw new EndOfStreamException("premature end of stream");
				}
				amount += read;
			}
			stats.IncRecv(restOfTheData);

			return ucontext;

		}
	}

	class PlainSocketServer {
		readonly int port;
		readonly TcpListener serverSocket;
		readonly Stats stats = new Stats("Server");
		readonly IMarshalReadableFactory marshalReadableFactory;
		readonly ITransportThreadPool pool;

		internal PlainSocketServer( int port, 
			IMarshalReadableFactory mrf, 
			ITransportThreadPool pool) 
		{
			this.port = port;
			marshalReadableFactory = mrf;
			this.pool = pool;

			// Binds to the first address the localhost lookup returns, so only that address
			// accepts connections.
			TcpListener s = new TcpListener( Dns.GetHostEntry("localhost").AddressList[0], port);
			s.Start();
			serverSocket = s;
		}

		/// <summary>
		/// Runs until accepting throws, then prints the trace and stops; each accepted connection
		/// reads on its own thread.
		/// </summary>
		public void Run()
		{
			try {
				while (true) {
					TcpClient socket = serverSocket.AcceptTcpClient();
					PlainSocket plainSocket = 
						new PlainSocket( stats, marshalReadableFactory, pool);
					plainSocket.Start(socket);
				}
			} catch(Exception ex) {
				Console.Error.WriteLine( ex.StackTrace);
			}
		}

	}  // end PlainSocketServer

}
