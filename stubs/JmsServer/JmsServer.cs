// Stand-in for the JMS server that the BelnoRio.Messaging client library (001) connects to over
// its T3 transport, on loopback. It serves the calls of the library's public surface: context,
// connection factory and destination look-ups, connections and client ids, sessions in each
// acknowledge mode or transacted, producers, consumers with a listener or receive calls, queues,
// topics, durable subscriptions, acknowledge, recover, commit, rollback and heartbeats. It reads
// each request in the order the library's request class writes it and answers in the order its
// response class reads; messages, destinations, bit masks, bootstrap and heartbeats go through the
// library's own classes, so every message kind passes with its body unchanged. It accepts any login.
//
// It holds everything in memory and routes for real: a queue keeps each message until one of its
// consumers takes it, in turn; a topic copies each message to each of its subscriptions; a durable
// subscription, named by client id and name, keeps collecting while its consumer is closed. Each
// session keeps the messages it was given until they are acknowledged or committed, and puts them
// back, marked redelivered, on recover, rollback or close; a transacted session's sends wait for
// its commit and are dropped at rollback.
//
// Each line its user gives it, from a file or standard input, goes as a text message to the topic
// pip.receipts.POSLogLineByLine, waiting until that topic has a subscriber.
//
// Selectors: comparisons of a message property with a literal ('text', a number, TRUE or FALSE) by
// =, <>, <, >, <= or >= (text and booleans by = and <> only), joined by AND, OR and NOT, with
// parentheses. A missing property, or one of another type than its literal, makes the comparison
// unknown, as in JMS. Any other form is refused as an invalid selector.
//
// Values the library leaves to the server, chosen here: a looked-up name holding "queue", in any
// case, is a queue and any other name a topic; a new producer defaults to persistent delivery,
// priority 4 and no time to live; message ids are "ID:<n>", counted by the server; the expiration
// is the send time plus the time to live (0 for none), and an expired message is dropped; sequence
// numbers count from 1 in each session, and each recover or rollback starts a new pipeline
// generation; an acknowledge covers every message up to the given one.
//
// Start: mono JmsServer.exe <port> [file]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using BelnoRio.Messaging;
using BelnoRio.Messaging.Proxy;
using BelnoRio.Messaging.Transport;
using F = BelnoRio.Messaging.Proxy.MarshalReadableFactory;

namespace JmsServer
{
    internal static class Program
    {
        private const string LINES_TOPIC = "pip.receipts.POSLogLineByLine";

        private static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 7001;
            TextReader input = args.Length > 1 ? File.OpenText(args[1]) : new StreamReader(Console.OpenStandardInput(), Encoding.UTF8);
            Server server = new Server(port);
            Console.WriteLine("JMS stand-in listening on 127.0.0.1:" + port);
            string line;
            while ((line = input.ReadLine()) != null)
            {
                server.PublishLine(LINES_TOPIC, line);
            }
            Console.WriteLine("Input ended; serving until stopped");
            Thread.Sleep(Timeout.Infinite);
        }
    }

    /// <summary>One stored message of a queue or subscription, with the connection that sent it.</summary>
    internal sealed class Entry
    {
        internal ProxyMessage Message;
        internal Connection Origin;
        internal bool Redelivered;
    }

    /// <summary>A queue, or a topic subscription: the messages waiting for its consumers.</summary>
    internal class Source
    {
        internal readonly List<Entry> Entries = new List<Entry>();
    }

    internal sealed class Subscription : Source
    {
        internal string Topic;
        internal string Key; // client id and name of a durable subscription, else null
        internal Func<Entry, bool> Accepts;
        internal Consumer Consumer;
    }

    internal sealed class Connection
    {
        internal bool Started;
        internal string ClientId;
    }

    internal sealed class Session
    {
        internal Client Client;
        internal Connection Connection;
        internal long ListenerServiceId;
        internal bool Transacted;
        internal long Sequence;
        internal int Generation;
        internal readonly List<Delivered> Unacked = new List<Delivered>();
        internal readonly List<KeyValuePair<ProxyMessage, ProxyDestination>> Sends = new List<KeyValuePair<ProxyMessage, ProxyDestination>>();
    }

    /// <summary>A message given to a session and not yet acknowledged, with where it came from.</summary>
    internal sealed class Delivered
    {
        internal long Sequence;
        internal Entry Entry;
        internal Source Source;
    }

    internal sealed class Consumer
    {
        internal Session Session;
        internal long Id;
        internal Source Source;
        internal Func<Entry, bool> Accepts;
        internal bool Listening;
        internal long Receiver; // reply service of a waiting receive call, 0 when none waits
    }

    internal sealed class Producer
    {
        internal Session Session;
        internal ProxyDestination Destination;
    }

    /// <summary>Accepts clients and holds the queues, subscriptions and consumers; all under its lock.</summary>
    internal sealed class Server
    {
        private readonly Dictionary<string, Source> queues = new Dictionary<string, Source>();
        private readonly List<Subscription> subscriptions = new List<Subscription>();
        private readonly List<Consumer> consumers = new List<Consumer>();
        private int clientCount;
        private long messageCount;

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

        /// <summary>Publishes one text message to the topic, waiting until the topic has a subscription.</summary>
        internal void PublishLine(string topic, string text)
        {
            lock (this)
            {
                while (!subscriptions.Exists(s => s.Topic == topic))
                {
                    Monitor.Wait(this);
                }
                ProxyTextMessage message = new ProxyTextMessage(text);
                Stamp(message, NewDestination(topic, false));
                Route(message, message.Destination, null);
                Deliver();
            }
            Console.WriteLine("Published to topic " + topic + ": " + text);
        }

        /// <summary>Gives a sent message its id, time stamp, expiration and destination.</summary>
        internal void Stamp(ProxyMessage message, ProxyDestination destination)
        {
            message.MessageId = "ID:" + Interlocked.Increment(ref messageCount);
            message.Timestamp = Now();
            if (message.Expiration != 0)
            {
                message.Expiration += message.Timestamp;
            }
            message.Destination = destination;
        }

        /// <summary>Stores a message on its queue, or on each subscription of its topic that accepts it.</summary>
        internal void Route(ProxyMessage message, ProxyDestination destination, Connection origin)
        {
            if (destination.IsQueue)
            {
                Queue(destination.Name).Entries.Add(new Entry { Message = message, Origin = origin });
                return;
            }
            foreach (Subscription s in subscriptions)
            {
                Entry entry = new Entry { Message = message, Origin = origin };
                if (s.Topic == destination.Name && s.Accepts(entry))
                {
                    s.Entries.Add(entry);
                }
            }
        }

        /// <summary>Hands waiting messages to consumers that are ready, one each a round, until none moves.</summary>
        internal void Deliver()
        {
            for (bool moved = true; moved; )
            {
                moved = false;
                foreach (Consumer c in consumers.ToArray())
                {
                    if (!c.Session.Connection.Started || (!c.Listening && c.Receiver == 0))
                    {
                        continue;
                    }
                    Entry entry = Take(c);
                    if (entry != null)
                    {
                        moved = true;
                        c.Session.Client.Give(c, entry);
                    }
                }
            }
        }

        /// <summary>Milliseconds since 1970, as the library's time stamps count.</summary>
        private static long Now()
        {
            return (DateTime.UtcNow.Ticks - 621355968000000000L) / 10000;
        }

        private static Entry Take(Consumer c)
        {
            long now = Now();
            List<Entry> entries = c.Source.Entries;
            for (int i = 0; i < entries.Count; i++)
            {
                Entry entry = entries[i];
                if (entry.Message.Expiration != 0 && entry.Message.Expiration < now)
                {
                    entries.RemoveAt(i--);
                }
                else if (c.Accepts(entry))
                {
                    entries.RemoveAt(i);
                    return entry;
                }
            }
            return null;
        }

        private Source Queue(string name)
        {
            Source queue;
            if (!queues.TryGetValue(name, out queue))
            {
                queues[name] = queue = new Source();
            }
            return queue;
        }

        /// <summary>Attaches a new consumer to its queue, or to its topic subscription, durable ones by key.</summary>
        internal void Open(Consumer consumer, ProxyDestination destination, string key)
        {
            if (destination.IsQueue)
            {
                consumer.Source = Queue(destination.Name);
            }
            else
            {
                Subscription s = key == null ? null : subscriptions.Find(x => x.Key == key);
                if (s == null)
                {
                    subscriptions.Add(s = new Subscription { Topic = destination.Name, Key = key });
                }
                s.Accepts = consumer.Accepts;
                s.Consumer = consumer;
                consumer.Source = s;
            }
            consumers.Add(consumer);
            Monitor.PulseAll(this);
        }

        /// <summary>Ends a durable subscription; false when the key names none.</summary>
        internal bool Unsubscribe(string key)
        {
            return subscriptions.RemoveAll(s => s.Key == key) > 0;
        }

        internal void Close(Consumer consumer)
        {
            consumers.Remove(consumer);
            Subscription s = consumer.Source as Subscription;
            if (s != null && s.Consumer == consumer)
            {
                s.Consumer = null;
                if (s.Key == null)
                {
                    subscriptions.Remove(s);
                }
            }
        }

        /// <summary>Puts the session's unacknowledged messages back in front of their sources, marked redelivered.</summary>
        internal void Requeue(Session session)
        {
            for (int i = session.Unacked.Count - 1; i >= 0; i--)
            {
                Delivered d = session.Unacked[i];
                d.Entry.Redelivered = true;
                d.Source.Entries.Insert(0, d.Entry);
            }
            session.Unacked.Clear();
        }

        internal void Close(Session session)
        {
            Requeue(session);
            session.Sends.Clear();
            foreach (Consumer c in consumers.FindAll(c => c.Session == session))
            {
                Close(c);
            }
        }

        /// <summary>A destination as the library reads it: flags, name and type.</summary>
        internal static ProxyDestination NewDestination(string name, bool queue)
        {
            MemoryStream buffer = new MemoryStream();
            MarshalWriter w = new MarshalWriter(buffer, null);
            new MarshalBitMask(1).Marshal(w);
            w.WriteString(name);
            w.WriteByte(queue ? ProxyDestination.TYPE_QUEUE : ProxyDestination.TYPE_TOPIC);
            w.Flush();
            ProxyDestination destination = new ProxyDestination();
            destination.Unmarshal(new MarshalReader(new MemoryStream(buffer.ToArray()), null));
            return destination;
        }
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
        private const int BOOTSTRAP = 20000, HEARTBEAT = 20003;
        private const int CONNECTION_START = 1, CONNECTION_CLOSE = 3;

        // The message's sequence number and pipeline generation are set only by the server.
        private static readonly FieldInfo SEQUENCE = typeof(ProxyMessage).GetField("sequenceNumber", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo GENERATION = typeof(ProxyMessage).GetField("pipelineGeneration", BindingFlags.Instance | BindingFlags.NonPublic);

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
            lock (server)
            {
                CloseSessions(null);
                server.Deliver();
            }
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

        /// <summary>Answers a two-way request, then hands out what the request made deliverable.</summary>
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
            IMarshalWritable reply = Handle(service, type, reader, replyService);
            if (reply != null)
            {
                Send(replyService, -1, reply);
            }
            lock (server) server.Deliver();
        }

        /// <summary>Serves one request; null when there is no answer now.</summary>
        private IMarshalWritable Handle(long service, int type, MarshalReader reader, long replyService)
        {
            object target = type == BOOTSTRAP || type == HEARTBEAT ? null : Find(service);
            switch (type)
            {
                case BOOTSTRAP:
                    BootstrapRequest bootstrap = new BootstrapRequest();
                    bootstrap.Unmarshal(reader);
                    Console.WriteLine("Client " + number + " bootstraps " + bootstrap.BootstrapServiceClassName);
                    return Id(F.PROXY_BOOTSTRAP_RESPONSE, NewId(null));
                case HEARTBEAT:
                    Send(HEARTBEAT_SERVICE, -1, new HeartBeatRequest(beats++));
                    return null;
                case F.PROXY_CONTEXT_CREATE_REQUEST:
                    return Id(F.PROXY_CONTEXT_CREATE_RESPONSE, NewId(null));
                case F.PROXY_CONTEXT_LOOKUP_CONNECTION_FACTORY_REQUEST:
                    Flags(reader);
                    Console.WriteLine("Client " + number + " looks up connection factory " + reader.ReadString());
                    return Id(F.PROXY_CONTEXT_LOOKUP_CONNECTION_FACTORY_RESPONSE, NewId(null));
                case F.PROXY_CONTEXT_LOOKUP_DESTINATION_REQUEST:
                    Flags(reader);
                    string name = reader.ReadString();
                    ProxyDestination found = Server.NewDestination(name, name.ToLowerInvariant().Contains("queue"));
                    return new Body(F.PROXY_CONTEXT_LOOKUP_DESTINATION_RESPONSE, w => { Flags(w); found.Marshal(w); });
                case F.PROXY_DESTINATION_CREATE_REQUEST:
                    MarshalBitMask kind = Flags(reader);
                    string created = reader.ReadString();
                    bool queue = kind.IsSet(1) && reader.ReadInt() == ProxyDestination.TYPE_QUEUE;
                    ProxyDestination destination = Server.NewDestination(created, queue);
                    return new Body(F.PROXY_DESTINATION_CREATE_RESPONSE, w => { Flags(w, 1); destination.Marshal(w); });
                case F.PROXY_CONNECTION_CREATE_REQUEST:
                    long connection = NewId(new Connection());
                    return new Body(F.PROXY_CONNECTION_CREATE_RESPONSE, w =>
                    {
                        Flags(w);
                        w.WriteLong(connection);
                        w.WriteInt(1); // acknowledge policy: all up to the acknowledged message
                        Flags(w, 1, 2);
                        w.WriteInt(1);
                        w.WriteInt(1);
                        w.WriteString("JMS stand-in");
                        w.WriteString("1.1");
                        w.WriteString("JMSXDeliveryCount");
                        w.WriteInt(1);
                        w.WriteInt(0);
                        w.WriteString("1.0");
                    });
                case F.PROXY_CONNECTION_SET_CLIENT_ID_REQUEST:
                    if (Flags(reader).IsSet(1))
                    {
                        ((Connection)target).ClientId = reader.ReadString();
                        Console.WriteLine("Client " + number + " is " + ((Connection)target).ClientId);
                    }
                    return Void();
                case F.PROXY_CONNECTION_COMMAND_REQUEST:
                    MarshalBitMask command = Flags(reader);
                    lock (server)
                    {
                        ((Connection)target).Started = command.IsSet(CONNECTION_START);
                        if (command.IsSet(CONNECTION_CLOSE))
                        {
                            CloseSessions((Connection)target);
                        }
                    }
                    Console.WriteLine("Client " + number + (command.IsSet(CONNECTION_CLOSE) ? " closes" : command.IsSet(CONNECTION_START) ? " starts" : " stops") + " a connection");
                    return Void();
                case F.PROXY_SESSION_CREATE_REQUEST:
                    bool transacted = Flags(reader).IsSet(1);
                    reader.ReadInt();
                    Session session = new Session { Client = this, Connection = (Connection)target, Transacted = transacted, ListenerServiceId = reader.ReadLong() };
                    return Id(F.PROXY_SESSION_CREATE_RESPONSE, NewId(session));
                case F.PROXY_PRODUCER_CREATE_REQUEST:
                    Producer producer = new Producer { Session = (Session)target, Destination = Flags(reader).IsSet(1) ? ReadDestination(reader) : null };
                    long producerId = NewId(producer);
                    return new Body(F.PROXY_PRODUCER_CREATE_RESPONSE, w =>
                    {
                        Flags(w);
                        w.WriteLong(producerId);
                        w.WriteInt((int)Constants.DeliveryMode.PERSISTENT);
                        w.WriteInt(4); // priority
                        w.WriteLong(0); // time to live
                    });
                case F.PROXY_PRODUCER_SEND_REQUEST:
                    return Send((Producer)target, reader);
                case F.PROXY_CONSUMER_CREATE_REQUEST:
                    return CreateConsumer((Session)target, reader);
                case F.PROXY_CONSUMER_SET_LISTENER_REQUEST:
                    lock (server) ((Consumer)target).Listening = Flags(reader).IsSet(1);
                    return new Body(F.PROXY_CONSUMER_SET_LISTENER_RESPONSE, w => Flags(w));
                case F.PROXY_CONSUMER_RECEIVE_REQEUST:
                    return Receive((Consumer)target, reader, replyService);
                case F.PROXY_SESSION_ACKNOWLEDGE_REQUEST:
                    MarshalBitMask ack = Flags(reader);
                    long upTo = ack.IsSet(2) ? reader.ReadLong() : 0;
                    lock (server)
                    {
                        Session acknowledging = (Session)target;
                        acknowledging.Unacked.RemoveAll(d => d.Sequence <= upTo);
                        if (ack.IsSet(1))
                        {
                            foreach (KeyValuePair<ProxyMessage, ProxyDestination> sent in acknowledging.Sends)
                            {
                                server.Route(sent.Key, sent.Value, acknowledging.Connection);
                            }
                            acknowledging.Sends.Clear();
                        }
                    }
                    return Void();
                case F.PROXY_SESSION_RECOVER_REQUEST:
                    bool rollback = Flags(reader).IsSet(1);
                    int generation;
                    lock (server)
                    {
                        Session recovering = (Session)target;
                        server.Requeue(recovering);
                        if (rollback)
                        {
                            recovering.Sends.Clear();
                        }
                        generation = ++recovering.Generation;
                    }
                    return new Body(F.PROXY_SESSION_RECOVER_RESPONSE, w => { Flags(w, 1); w.WriteInt(generation); });
                case F.PROXY_REMOVE_SUBSCRIPTION_REQUEST:
                    Flags(reader);
                    string subscription = reader.ReadString();
                    lock (server)
                    {
                        if (!server.Unsubscribe(((Session)target).Connection.ClientId + "/" + subscription))
                        {
                            return Error(typeof(InvalidDestinationException), "no durable subscription " + subscription);
                        }
                    }
                    return Void();
                case F.PROXY_CONSUMER_CLOSE_REQUEST:
                    lock (server) server.Close((Consumer)target);
                    return Void();
                case F.PROXY_SESSION_CLOSE_REQUEST:
                    lock (server) server.Close((Session)target);
                    return Void();
                case F.PROXY_CONTEXT_CLOSE_REQUEST:
                case F.PROXY_PRODUCER_CLOSE_REQUEST:
                    return Void();
                case F.PROXY_SESSION_WINDOW_TURN_REQUEST:
                    return null;
            }
            Console.WriteLine("Client " + number + " sent request type " + type + ", which the stand-in does not serve");
            return Error(typeof(NotSupportedException), "request type " + type + " is not served by the JMS stand-in");
        }

        /// <summary>Stamps a sent message and routes it, or keeps it for the commit of a transacted session.</summary>
        private IMarshalWritable Send(Producer producer, MarshalReader reader)
        {
            MarshalBitMask flags = Flags(reader);
            ProxyMessage message = ProxyMessage.CreateMessage(reader.ReadByte());
            message.Unmarshal(reader);
            ProxyDestination destination = flags.IsSet(2) ? ReadDestination(reader) : producer.Destination;
            if (destination == null)
            {
                return Error(typeof(InvalidDestinationException), "no destination to send to");
            }
            server.Stamp(message, destination);
            lock (server)
            {
                if (producer.Session.Transacted)
                {
                    producer.Session.Sends.Add(new KeyValuePair<ProxyMessage, ProxyDestination>(message, destination));
                }
                else
                {
                    server.Route(message, destination, producer.Session.Connection);
                }
            }
            return new Body(F.PROXY_PRODUCER_SEND_RESPONSE, w =>
            {
                Flags(w, 1, 2, 3, 4); // delivery mode, priority, time stamp, expiration
                w.WriteString(message.MessageId);
                w.WriteInt(message.DeliveryMode);
                w.WriteInt(message.Priority);
                w.WriteLong(message.Expiration);
                w.WriteLong(message.Timestamp);
            });
        }

        private IMarshalWritable CreateConsumer(Session session, MarshalReader reader)
        {
            MarshalBitMask flags = Flags(reader);
            ProxyDestination destination = ReadDestination(reader);
            string clientId = flags.IsSet(1) ? reader.ReadString() : null;
            string name = flags.IsSet(2) ? reader.ReadString() : null;
            string selector = flags.IsSet(3) ? reader.ReadString() : null;
            bool noLocal = flags.IsSet(4);
            Func<IDictionary<string, object>, bool?> test = null;
            try
            {
                test = selector == null ? null : Selector.Parse(selector);
            }
            catch (FormatException e)
            {
                return Error(typeof(InvalidSelectorException), "invalid selector " + selector + ": " + e.Message);
            }
            Consumer consumer = new Consumer { Session = session };
            consumer.Accepts = e => (test == null || test(e.Message.Properties) == true) && !(noLocal && e.Origin == session.Connection);
            consumer.Id = NewId(consumer);
            lock (server) server.Open(consumer, destination, name == null ? null : clientId + "/" + name);
            Console.WriteLine("Client " + number + " consumes from " + destination.Name + (name == null ? "" : " as " + name));
            return Id(F.PROXY_CONSUMER_CREATE_RESPONSE, consumer.Id);
        }

        /// <summary>
        /// Leaves the receive call waiting on the consumer: a message answers it, so does the end of
        /// its timeout or, with no wait, finding none now.
        /// </summary>
        private IMarshalWritable Receive(Consumer consumer, MarshalReader reader, long replyService)
        {
            MarshalBitMask flags = Flags(reader);
            long timeout = flags.IsSet(1) ? reader.ReadLong() : flags.IsSet(3) ? 0 : -1;
            lock (server)
            {
                consumer.Receiver = replyService;
                server.Deliver();
                if (consumer.Receiver != replyService || timeout != 0)
                {
                    if (timeout > 0)
                    {
                        new Thread(() => { Thread.Sleep((int)timeout); Expire(consumer, replyService); }) { IsBackground = true }.Start();
                    }
                    return null;
                }
                consumer.Receiver = 0;
            }
            return Received(null);
        }

        private void Expire(Consumer consumer, long replyService)
        {
            lock (server)
            {
                if (consumer.Receiver != replyService)
                {
                    return;
                }
                consumer.Receiver = 0;
            }
            Send(replyService, -1, Received(null));
        }

        /// <summary>
        /// Gives the consumer one message under the next sequence number of its session: the answer
        /// to its waiting receive call, or a push to its session's listener service.
        /// </summary>
        internal void Give(Consumer consumer, Entry entry)
        {
            Session session = consumer.Session;
            long sequence = ++session.Sequence;
            session.Unacked.Add(new Delivered { Sequence = sequence, Entry = entry, Source = consumer.Source });
            ProxyMessage message = entry.Message.Copy();
            message.Timestamp = entry.Message.Timestamp;
            message.Redelivered = entry.Redelivered;
            message.Properties.Remove("JMSXDeliveryCount"); // the client adds it; a property of that name would clash
            SEQUENCE.SetValue(message, sequence);
            GENERATION.SetValue(message, session.Generation);
            if (consumer.Receiver != 0)
            {
                long reply = consumer.Receiver;
                consumer.Receiver = 0;
                Send(reply, -1, Received(message));
                return;
            }
            Send(session.ListenerServiceId, session.ListenerServiceId, new Body(F.PROXY_PUSH_MESSAGE_LIST_REQUEST, w =>
            {
                Flags(w);
                w.WriteInt(1); // pipeline size
                w.WriteInt(1); // messages in this push
                Flags(w);
                w.WriteLong(consumer.Id);
                w.WriteByte(message.Type);
                message.Marshal(w);
            }));
        }

        private static IMarshalWritable Received(ProxyMessage message)
        {
            return new Body(F.PROXY_CONSUMER_RECEIVE_RESPONSE, w =>
            {
                if (message == null)
                {
                    Flags(w);
                    return;
                }
                Flags(w, 1);
                w.WriteByte(message.Type);
                message.Marshal(w);
            });
        }

        /// <summary>
        /// Sends one transport message, framed as a T3 message with no abbreviations; an ordering
        /// of -1 leaves it unordered. A lost client is noticed by its reader.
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
            try
            {
                Write(frame);
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private static MarshalBitMask Flags(MarshalReader reader)
        {
            MarshalBitMask flags = new MarshalBitMask();
            flags.Unmarshal(reader);
            return flags;
        }

        /// <summary>Writes version-1 flags with the given bits set.</summary>
        private static void Flags(IMarshalWriter w, params int[] bits)
        {
            MarshalBitMask flags = new MarshalBitMask(1);
            foreach (int bit in bits)
            {
                flags.SetBit(bit);
            }
            flags.Marshal(w);
        }

        private static ProxyDestination ReadDestination(MarshalReader reader)
        {
            ProxyDestination destination = new ProxyDestination();
            destination.Unmarshal(reader);
            return destination;
        }

        private static IMarshalWritable Id(int code, long id)
        {
            return new Body(code, w => { Flags(w); w.WriteLong(id); });
        }

        private static IMarshalWritable Void()
        {
            return new Body(F.PROXY_VOID_RESPONSE, w => { });
        }

        /// <summary>An error as the library's TransportError reads it, naming the exception the client throws.</summary>
        private static IMarshalWritable Error(Type exception, string message)
        {
            return new Body(TransportError.TYPE_CODE, w =>
            {
                w.WriteUnsignedByte(1);
                w.WriteUnsignedByte(0);
                w.WriteInt(2);
                w.WriteString(exception.Name);
                w.WriteString(message);
            });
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
                object value;
                objects.TryGetValue(id, out value);
                return value;
            }
        }

        /// <summary>Closes this client's sessions of the connection, or all of them when it is null; under the server's lock.</summary>
        private void CloseSessions(Connection connection)
        {
            List<object> all;
            lock (objects)
            {
                all = new List<object>(objects.Values);
            }
            foreach (object o in all)
            {
                Session session = o as Session;
                if (session != null && (connection == null || session.Connection == connection))
                {
                    server.Close(session);
                }
            }
        }
    }

    /// <summary>
    /// Parses the selector forms named at the top of this file into a test of a message's
    /// properties that answers true, false, or null for unknown.
    /// </summary>
    internal sealed class Selector
    {
        private static readonly Regex TOKEN = new Regex(@"\G\s*('(?:[^']|'')*'|[A-Za-z_$][\w$]*|[+-]?\d+(?:\.\d*)?(?:[eE][+-]?\d+)?|<>|<=|>=|[=<>()])");
        private static readonly string[] RESERVED = { "NOT", "AND", "OR", "TRUE", "FALSE", "NULL", "LIKE", "IN", "IS", "BETWEEN", "ESCAPE" };
        private readonly List<string> tokens = new List<string>();
        private int next;

        private Selector(string text)
        {
            int at = 0;
            for (Match m = TOKEN.Match(text); m.Success; m = m.NextMatch())
            {
                tokens.Add(m.Groups[1].Value);
                at = m.Index + m.Length;
            }
            if (text.Substring(at).Trim().Length > 0)
            {
                throw new FormatException("unexpected " + text.Substring(at).Trim());
            }
        }

        internal static Func<IDictionary<string, object>, bool?> Parse(string text)
        {
            Selector selector = new Selector(text);
            Func<IDictionary<string, object>, bool?> test = selector.Or();
            if (selector.next < selector.tokens.Count)
            {
                throw new FormatException("unexpected " + selector.tokens[selector.next]);
            }
            return test;
        }

        private Func<IDictionary<string, object>, bool?> Or()
        {
            Func<IDictionary<string, object>, bool?> left = And();
            while (Accept("OR"))
            {
                Func<IDictionary<string, object>, bool?> l = left, r = And();
                left = p => l(p) | r(p);
            }
            return left;
        }

        private Func<IDictionary<string, object>, bool?> And()
        {
            Func<IDictionary<string, object>, bool?> left = Not();
            while (Accept("AND"))
            {
                Func<IDictionary<string, object>, bool?> l = left, r = Not();
                left = p => l(p) & r(p);
            }
            return left;
        }

        private Func<IDictionary<string, object>, bool?> Not()
        {
            if (Accept("NOT"))
            {
                Func<IDictionary<string, object>, bool?> inner = Not();
                return p => !inner(p);
            }
            if (Accept("("))
            {
                Func<IDictionary<string, object>, bool?> inner = Or();
                if (!Accept(")"))
                {
                    throw new FormatException("missing )");
                }
                return inner;
            }
            return Comparison();
        }

        /// <summary>A property, a comparison operator and a literal.</summary>
        private Func<IDictionary<string, object>, bool?> Comparison()
        {
            string name = Take();
            if (!Regex.IsMatch(name, @"^[A-Za-z_$]") || Array.IndexOf(RESERVED, name.ToUpperInvariant()) >= 0)
            {
                throw new FormatException("expected a property, not " + name);
            }
            string op = Take();
            if (Array.IndexOf(new[] { "=", "<>", "<", ">", "<=", ">=" }, op) < 0)
            {
                throw new FormatException("expected a comparison after " + name + ", not " + op);
            }
            string literal = Take();
            object value;
            if (literal.StartsWith("'"))
            {
                value = literal.Substring(1, literal.Length - 2).Replace("''", "'");
            }
            else if (literal.ToUpperInvariant() == "TRUE" || literal.ToUpperInvariant() == "FALSE")
            {
                value = literal.ToUpperInvariant() == "TRUE";
            }
            else if (Regex.IsMatch(literal, @"^[+-]?\d"))
            {
                value = double.Parse(literal, CultureInfo.InvariantCulture);
            }
            else
            {
                throw new FormatException("expected a literal after " + op + ", not " + literal);
            }
            if (!(value is double) && op != "=" && op != "<>")
            {
                throw new FormatException(op + " compares numbers only");
            }
            return p =>
            {
                object actual;
                if (!p.TryGetValue(name, out actual) || actual == null)
                {
                    return null;
                }
                if (value is double)
                {
                    if (actual is string || actual is bool || actual is char || !(actual is IConvertible))
                    {
                        return null;
                    }
                    int c = Convert.ToDouble(actual, CultureInfo.InvariantCulture).CompareTo((double)value);
                    switch (op)
                    {
                        case "=": return c == 0;
                        case "<>": return c != 0;
                        case "<": return c < 0;
                        case ">": return c > 0;
                        case "<=": return c <= 0;
                        default: return c >= 0;
                    }
                }
                if (actual.GetType() != value.GetType())
                {
                    return null;
                }
                return actual.Equals(value) == (op == "=");
            };
        }

        private bool Accept(string token)
        {
            if (next < tokens.Count && string.Equals(tokens[next], token, StringComparison.OrdinalIgnoreCase))
            {
                next++;
                return true;
            }
            return false;
        }

        private string Take()
        {
            if (next >= tokens.Count)
            {
                throw new FormatException("selector ends too soon");
            }
            return tokens[next++];
        }
    }
}
