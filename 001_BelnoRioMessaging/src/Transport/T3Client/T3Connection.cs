using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using BelnoRio.Messaging.Util;

namespace BelnoRio.Messaging.Transport.T3Client
{
    /// <summary>
    /// The socket to a T3 server. The constructor connects and shakes hands; afterwards whole
    /// transport messages go out and come in, each framed as one T3Message.
    /// </summary>
    internal sealed class T3Connection
    {
        private readonly TcpClient socket;
        private readonly NetworkStream stream;
        private readonly sbyte qos;
        private readonly object sendLock = new object();
        private T3PeerInfo remotePeerInfo;
        private long differentiator;
        private ChunkInputStream headerBuffer;

        /// <summary>
        /// Connects within socketTimeout milliseconds and offers peerInfo, or the default protocol
        /// version when it is null. Every header sent carries qos.
        /// </summary>
        internal T3Connection(string host, int port, int socketTimeout, T3PeerInfo peerInfo, sbyte qos)
        {
            this.qos = qos;
            socket = new TcpClient();
            IAsyncResult connecting = socket.BeginConnect(host, port, null, null);
            if (!connecting.AsyncWaitHandle.WaitOne(socketTimeout))
            {
                socket.Close();
                throw new SocketException((int)SocketError.TimedOut);
            }
            socket.EndConnect(connecting);
            socket.NoDelay = true;
            stream = socket.GetStream();
            try
            {
                Handshake(peerInfo != null ? peerInfo : T3PeerInfo.defaultPeerInfo, socketTimeout);
            }
            catch
            {
                socket.Close();
                throw;
            }
        }

        private void Handshake(T3PeerInfo peerInfo, int socketTimeout)
        {
            ChunkOutputStream hello = ChunkOutputStream.alloc();
            byte[] magic = Encoding.ASCII.GetBytes(T3.HANDSHAKE_MAGIC);
            hello.Write(magic, 0, magic.Length);
            peerInfo.Write(hello);
            hello.CopyTo(stream);

            // The reply must come within the socket timeout; later reads wait for as long as the
            // heartbeats allow.
            socket.ReceiveTimeout = socketTimeout;
            string reply = ReadLine();
            socket.ReceiveTimeout = 0;

            string[] fields = reply.Split(' ');
            if (fields.Length != 3 || fields[0] != T3.HANDSHAKE_ACCEPT)
            {
                throw new IOException("Server refused the connection: " + reply);
            }
            remotePeerInfo = new T3PeerInfo(fields[1]);
            differentiator = long.Parse(fields[2]);
            if (Logger.IsLoggable(Logger.Category.T3, Logger.Level.Verbose))
            {
                Logger.LogLn("T3 connection established, server version " + remotePeerInfo.Version);
            }
        }

        private string ReadLine()
        {
            StringBuilder line = new StringBuilder();
            for (int b = stream.ReadByte(); b != '\n'; b = stream.ReadByte())
            {
                if (b < 0)
                {
                    throw new IOException("EOF during handshake");
                }
                line.Append((char)b);
            }
            return line.ToString();
        }

        /// <summary>The number the server gave this connection in the handshake.</summary>
        internal long GetDifferentiator()
        {
            return differentiator;
        }

        /// <summary>Returns the stream positioned past the space its header will take.</summary>
        internal static IMarshalWriter CreateOneWay(ChunkOutputStream output)
        {
            output.Reposition(T3.PROTOCOL_HDR_SIZE);
            return output;
        }

        /// <summary>Frames what was written after the header space and sends it whole.</summary>
        internal void SendOneWay(ChunkOutputStream output)
        {
            // An empty array, not null: Write counts the abbreviation count byte only for an array.
            T3Message message = new T3Message(new T3Header(T3.CMD_ONE_WAY, qos, (sbyte)0, 0, 0), new T3Abbrev[0]);
            message.Write(output);
            message.Print();
            lock (sendLock)
            {
                output.CopyTo(stream);
            }
        }

        /// <summary>
        /// Blocks until a whole message has come and returns its payload; only the transport's
        /// reader thread calls this.
        /// </summary>
        internal ChunkInputStream ReceiveOneWay(ITransport transport)
        {
            if (headerBuffer == null)
            {
                headerBuffer = ChunkInputStream.alloc(transport, T3.PROTOCOL_HDR_SIZE);
            }
            T3Message message = T3Message.ReadT3Message(stream, transport, headerBuffer);
            message.Print();
            if (message.MessageHeader.Command != T3.CMD_ONE_WAY)
            {
                throw new IOException("Unexpected T3 command " + message.MessageHeader.Command);
            }
            return message.Payload;
        }

        internal void Close()
        {
            socket.Close();
        }
    }
}
