// Stand-in for the JMS server that the BelnoRio.Messaging client library (001) connects to over
// its T3 transport. It serves topics only, on loopback: it accepts the handshake, answers the
// requests of JMSClient's path (bootstrap, context, connection factory and destination look-ups,
// connection, client id, session, consumer, listener, start, stop, acknowledge, heartbeats), and
// pushes each line its user gives it, from a file or standard input, as one text message to every
// started subscriber, waiting for one when there is none. It accepts any login, keeps nothing, and
// refuses producers, queues and receive calls.
//
// Start: mono JmsServer.exe <port> [file]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BelnoRio.Messaging.Transport;

namespace JmsServer
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 7001;
            TextReader input = args.Length > 1 ? File.OpenText(args[1]) : new StreamReader(Console.OpenStandardInput(), Encoding.UTF8);
            Server server = new Server(port);
            Console.WriteLine("JMS stand-in listening on 127.0.0.1:" + port);
            string line;
            while ((line = input.ReadLine()) != null)
            {
                server.Publish(line);
            }
            Console.WriteLine("Input ended; serving until stopped");
            Thread.Sleep(Timeout.Infinite);
        }
    }

    /// <summary>Accepts clients and publishes to their started subscribers.</summary>
    internal sealed class Server
    {
        private readonly List<Client> clients = new List<Client>();
        private int clientCount;

        internal Server(int port)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    Client client = new Client(this, listener.AcceptTcpClient(), ++clientCount);
                    new Thread(client.Run) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        internal void Add(Client client)
        {
            lock (this) clients.Add(client);
        }

        internal void Remove(Client client)
        {
            lock (this) clients.Remove(client);
        }

        /// <summary>Called when a subscriber may have become ready.</summary>
        internal void Changed()
        {
            lock (this) Monitor.PulseAll(this);
        }

        /// <summary>Pushes the text to every started subscriber, waiting until there is one.</summary>
        internal void Publish(string text)
        {
            List<Subscriber> targets = new List<Subscriber>();
            lock (this)
            {
                while (true)
                {
                    foreach (Client client in clients)
                    {
                        targets.AddRange(client.Ready());
                    }
                    if (targets.Count > 0)
                    {
                        break;
                    }
                    Monitor.Wait(this);
                }
            }
            foreach (Subscriber subscriber in targets)
            {
                subscriber.Client.Push(subscriber, text);
            }
            Console.WriteLine("Published to " + targets.Count + " subscriber(s): " + text);
        }
    }

    internal sealed class Connection
    {
        internal bool Started;
    }

    internal sealed class Session
    {
        internal Connection Connection;
        internal long ListenerServiceId;
        internal long Sequence;
    }

    internal sealed class Subscriber
    {
        internal Client Client;
        internal Session Session;
        internal long Id;
        internal string Topic;
        internal bool Listening;
    }

    /// <summary>A marshallable object written by a delegate.</summary>
    internal sealed class Body : IMarshalWritable
    {
        private readonly int code;
        private readonly Action<IMarshalWriter> write;

        internal Body(int code, Action<IMarshalWriter> write)
        {
            this.code = code;
            this.write = write;
        }

        public int GetMarshalTypeCode() { return code; }

        public void Marshal(IMarshalWriter mw) { write(mw); }
    }

    /// <summary>One client connection and the objects it created here.</summary>
    internal sealed class Client
    {
        // Transport message flags: the first byte of every message.
        private const int FLAG_EXT = 1, FLAG_TWOWAY = 1 << 1, FLAG_ONEWAY = 1 << 2, FLAG_ORDERED = 1 << 3, FLAG_REPLY_ORDERED = 1 << 4;
        private const int T3_HEADER_SIZE = 19;
        private const sbyte T3_ONE_WAY = 1;
        private const long HEARTBEAT_SERVICE = 10001;

        // Marshal type codes of the library's MarshalReadableFactory and transport.
        private const int CONTEXT_CREATE = 1, CONTEXT_LOOKUP_FACTORY = 3, CONTEXT_LOOKUP_DESTINATION = 5, CONNECTION_COMMAND = 8,
            CONNECTION_CREATE = 9, CONNECTION_SET_CLIENT_ID = 11, CONSUMER_CREATE = 13, CONSUMER_SET_LISTENER = 18,
            SESSION_ACKNOWLEDGE = 28, SESSION_CREATE = 30, SESSION_WINDOW_TURN = 49, BOOTSTRAP = 20000, HEARTBEAT = 20003;
        private static readonly int[] CLOSE_REQUESTS = { 7, 12, 22, 27, 29 };

        private readonly Server server;
        private readonly TcpClient socket;
        private readonly NetworkStream stream;
        private readonly int number;
        private readonly Dictionary<long, object> objects = new Dictionary<long, object>();
        private long nextId = 100000;
        private int beats;

        internal Client(Server server, TcpClient socket, int number)
        {
            this.server = server;
            this.socket = socket;
            this.number = number;
            stream = socket.GetStream();
        }

        internal void Run()
        {
            try
            {
                Handshake();
                server.Add(this);
                Console.WriteLine("Client " + number + " connected");
                while (true)
                {
                    byte[] header = ReadExactly(T3_HEADER_SIZE);
                    int length = new MarshalReader(new MemoryStream(header), null).ReadInt32();
                    if (header[4] != T3_ONE_WAY)
                    {
                        throw new IOException("unexpected T3 command " + header[4]);
                    }
                    Dispatch(new MarshalReader(new MemoryStream(ReadExactly(length - T3_HEADER_SIZE)), null));
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Client " + number + " gone: " + e.Message);
            }
            server.Remove(this);
            socket.Close();
        }

        /// <summary>
        /// Takes the magic and the offered version (four ints and a flag) and accepts that version,
        /// giving the connection a differentiator.
        /// </summary>
        private void Handshake()
        {
            if (Encoding.ASCII.GetString(ReadExactly(4)) != "BRT3")
            {
                Write(Encoding.ASCII.GetBytes("ERR not a T3 client\n"));
                throw new IOException("not a T3 client");
            }
            MarshalReader offer = new MarshalReader(new MemoryStream(ReadExactly(17)), null);
            string version = offer.ReadInt() + "." + offer.ReadInt() + "." + offer.ReadInt() + "." + offer.ReadInt() + "." + offer.ReadBoolean();
            long differentiator = (long)new Random().Next(1, int.MaxValue) << 8 | (byte)number;
            Write(Encoding.ASCII.GetBytes("OK " + version + " " + differentiator + "\n"));
        }

        private byte[] ReadExactly(int count)
        {
            byte[] buffer = new byte[count];
            for (int read = 0; read < count; )
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0)
                {
                    throw new IOException("connection closed");
                }
                read += n;
            }
            return buffer;
        }

        private void Write(byte[] bytes)
        {
            lock (stream)
            {
                stream.Write(bytes, 0, bytes.Length);
            }
        }

        private void Dispatch(MarshalReader reader)
        {
            int head = reader.Read();
            for (int b = head; (b & FLAG_EXT) != 0; b = reader.Read()) { }
            long service = reader.ReadLong();
            if ((head & FLAG_ORDERED) != 0)
            {
                reader.ReadLong();
            }
            long replyService = 0;
            if ((head & FLAG_TWOWAY) != 0)
            {
                replyService = reader.ReadLong();
                if ((head & FLAG_REPLY_ORDERED) != 0)
                {
                    reader.ReadLong();
                }
            }
            int type = reader.ReadInt();
            reader.ReadInt();
            IMarshalWritable reply = Handle(service, type, reader);
            if ((head & FLAG_TWOWAY) != 0)
            {
                Send(replyService, -1, reply);
            }
        }

        private IMarshalWritable Handle(long service, int type, MarshalReader reader)
        {
            switch (type)
            {
                case BOOTSTRAP:
                    reader.Read();
                    for (int b = reader.Read(); (b & 1) != 0; b = reader.Read()) { }
                    Console.WriteLine("Client " + number + " bootstraps " + reader.ReadString());
                    return Id(42, NewId(null));
                case HEARTBEAT:
                    int beat = beats++;
                    Send(HEARTBEAT_SERVICE, -1, new Body(HEARTBEAT, w => { w.WriteUnsignedByte(1); w.WriteUnsignedByte(0); w.WriteInt(beat); }));
                    return null;
                case CONTEXT_CREATE:
                    return Id(2, NewId(null));
                case CONTEXT_LOOKUP_FACTORY:
                    reader.ReadInt();
                    Console.WriteLine("Client " + number + " looks up connection factory " + reader.ReadString());
                    return Id(4, NewId(null));
                case CONTEXT_LOOKUP_DESTINATION:
                    reader.ReadInt();
                    string topic = reader.ReadString();
                    return new Body(6, w => { w.WriteInt(Mask()); WriteTopic(w, topic); });
                case CONNECTION_CREATE:
                    return new Body(10, w =>
                    {
                        w.WriteInt(Mask());
                        w.WriteLong(NewId(new Connection()));
                        w.WriteInt(1); // acknowledge policy: all up to the acknowledged message
                        w.WriteInt(Mask(1, 2));
                        w.WriteInt(1);
                        w.WriteInt(1);
                        w.WriteString("JMS stand-in");
                        w.WriteString("1.1");
                        w.WriteString("JMSXDeliveryCount");
                        w.WriteInt(1);
                        w.WriteInt(0);
                        w.WriteString("1.0");
                    });
                case CONNECTION_SET_CLIENT_ID:
                    if ((reader.ReadInt() & Mask(1)) == Mask(1))
                    {
                        Console.WriteLine("Client " + number + " is " + reader.ReadString());
                    }
                    return Void();
                case SESSION_CREATE:
                    reader.ReadInt();
                    reader.ReadInt();
                    Session session = new Session { Connection = (Connection)Find(service), ListenerServiceId = reader.ReadLong() };
                    return Id(31, NewId(session));
                case CONSUMER_CREATE:
                    reader.ReadInt();
                    reader.ReadInt();
                    Subscriber subscriber = new Subscriber { Client = this, Session = (Session)Find(service), Topic = reader.ReadString() };
                    subscriber.Id = NewId(subscriber);
                    return Id(14, subscriber.Id);
                case CONSUMER_SET_LISTENER:
                    Subscriber listening = (Subscriber)Find(service);
                    lock (server) listening.Listening = (reader.ReadInt() & Mask(1)) == Mask(1);
                    Report(listening);
                    return new Body(19, w => w.WriteInt(Mask()));
                case CONNECTION_COMMAND:
                    int command = reader.ReadInt();
                    Connection connection = (Connection)Find(service);
                    lock (server) connection.Started = (command & Mask(1)) == Mask(1);
                    Console.WriteLine("Client " + number + (connection.Started ? " starts" : " stops") + " a connection");
                    foreach (Subscriber s in Ready())
                    {
                        Report(s);
                    }
                    return Void();
                case SESSION_ACKNOWLEDGE:
                    return Void();
                case SESSION_WINDOW_TURN:
                    return null;
            }
            if (Array.IndexOf(CLOSE_REQUESTS, type) >= 0)
            {
                return Void();
            }
            Console.WriteLine("Client " + number + " sent request type " + type + ", which the stand-in does not serve");
            return new Body(20001, w =>
            {
                w.WriteUnsignedByte(1);
                w.WriteUnsignedByte(0);
                w.WriteInt(2);
                w.WriteString("NotSupportedException");
                w.WriteString("request type " + type + " is not served by the JMS stand-in");
            });
        }

        private void Report(Subscriber subscriber)
        {
            if (subscriber.Listening && subscriber.Session.Connection.Started)
            {
                Console.WriteLine("Subscriber ready on topic " + subscriber.Topic);
                server.Changed();
            }
        }

        /// <summary>Subscribers with a listener on a started connection.</summary>
        internal List<Subscriber> Ready()
        {
            List<Subscriber> ready = new List<Subscriber>();
            lock (objects)
            {
                foreach (object o in objects.Values)
                {
                    Subscriber s = o as Subscriber;
                    if (s != null && s.Listening && s.Session.Connection.Started)
                    {
                        ready.Add(s);
                    }
                }
            }
            return ready;
        }

        /// <summary>Pushes one text message, ordered per session, to the session's listener service.</summary>
        internal void Push(Subscriber subscriber, string text)
        {
            long sequence = Interlocked.Increment(ref subscriber.Session.Sequence);
            long now = (DateTime.UtcNow.Ticks - 621355968000000000L) / 10000;
            Send(subscriber.Session.ListenerServiceId, subscriber.Session.ListenerServiceId, new Body(51, w =>
            {
                w.WriteInt(Mask());
                w.WriteInt(1); // pipeline size
                w.WriteInt(1); // messages in this push
                w.WriteInt(Mask());
                w.WriteLong(subscriber.Id);
                w.WriteByte(6); // text message
                w.WriteInt(Mask(3, 8, 10, 11)); // destination, message id, timestamp, sequence number
                w.WriteString("ID:" + number + "." + sequence);
                w.WriteLong(now);
                WriteTopic(w, subscriber.Topic);
                w.WriteByte(4); // priority
                w.WriteLong(sequence);
                w.WriteInt(Mask(1)); // the text follows
                w.WriteString(text);
            }));
        }

        /// <summary>
        /// Sends one transport message, framed as a T3 message with no abbreviations; an ordering
        /// of -1 leaves it unordered.
        /// </summary>
        private void Send(long service, long ordering, IMarshalWritable body)
        {
            MemoryStream buffer = new MemoryStream();
            MarshalWriter w = new MarshalWriter(buffer, null);
            buffer.Position = T3_HEADER_SIZE;
            w.WriteUnsignedByte((byte)(FLAG_ONEWAY | (ordering != -1 ? FLAG_ORDERED : 0)));
            w.WriteLong(service);
            if (ordering != -1)
            {
                w.WriteLong(ordering);
            }
            w.WriteMarshalable(body);
            int offset = (int)buffer.Position;
            w.WriteUnsignedByte(0);
            int length = (int)buffer.Position;
            buffer.Position = 0;
            w.WriteInt(length);
            w.WriteByte(T3_ONE_WAY);
            w.WriteByte(1);
            w.WriteByte(0);
            w.WriteInt(0);
            w.WriteInt(0);
            w.WriteInt(offset);
            w.Flush();
            byte[] frame = new byte[length];
            Array.Copy(buffer.GetBuffer(), frame, length);
            Write(frame);
        }

        private static int Mask(params int[] bits)
        {
            int mask = 1; // version
            foreach (int bit in bits)
            {
                mask |= 1 << (bit + 7);
            }
            return mask;
        }

        private static void WriteTopic(IMarshalWriter w, string name)
        {
            w.WriteInt(Mask());
            w.WriteString(name);
            w.WriteByte(2); // topic
        }

        private static IMarshalWritable Id(int code, long id)
        {
            return new Body(code, w => { w.WriteInt(Mask()); w.WriteLong(id); });
        }

        private static IMarshalWritable Void()
        {
            return new Body(46, w => { });
        }

        private long NewId(object value)
        {
            lock (objects)
            {
                long id = nextId++;
                objects[id] = value;
                return id;
            }
        }

        private object Find(long id)
        {
            lock (objects)
            {
                return objects[id];
            }
        }
    }
}
