using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using BelnoRio.Messaging;
using BelnoRio.Messaging.Transport;
using Xunit;

namespace MixForward.Tests
{
    /// <summary>The JMS library's jobs, each through its public calls against the stand-in started as a process.</summary>
    public class JmsLibraryTests : IDisposable
    {
        private readonly StandIn _server;
        private readonly IContext _context;

        public JmsLibraryTests()
        {
            int port = MixForwardProcess.FreePort();
            _server = new StandIn("JmsServer", port.ToString(), "listening");
            _context = ContextFactory.CreateContext(new Dictionary<string, object> { { "belnorio.naming.provider.url", "t3://127.0.0.1:" + port } });
        }

        public void Dispose()
        {
            _server.Dispose();
        }

        /// <summary>A session on a new started connection.</summary>
        private ISession Session(Constants.SessionMode mode = Constants.SessionMode.AUTO_ACKNOWLEDGE, string clientId = null)
        {
            // Each call opens a new connection, which the noLocal and durable-subscription tests
            // depend on.
            IConnection connection = _context.LookupConnectionFactory("pip.common.XAConnectionFactory").CreateConnection();
            if (clientId != null)
                connection.ClientID = clientId;
            connection.Start();
            return connection.CreateSession(mode);
        }

        private static string Text(IMessage message)
        {
            // A null message passes through as null, so an assertion reports that nothing arrived
            // instead of failing on a cast.
            return message == null ? null : ((ITextMessage)message).Text;
        }

        /// <summary>Receives until nothing comes within the timeout.</summary>
        private static List<IMessage> Drain(IMessageConsumer consumer, int timeout = 700)
        {
            var messages = new List<IMessage>();
            // Receive returns null on timeout, which ends the loop; with the default of 700 ms, a
            // slow sender can be cut off.
            for (IMessage m; (m = consumer.Receive(timeout)) != null; )
                messages.Add(m);
            return messages;
        }

        private static void Send(ISession session, IDestination destination, params string[] texts)
        {
            IMessageProducer producer = session.CreateProducer(destination);
            foreach (string text in texts)
                producer.Send(session.CreateTextMessage(text));
        }

        [Fact]
        public void EachSendOverloadReachesEveryStartedSubscriberOnceWithItsHeadersAndProperties()
        {
            var topic = (ITopic)_context.LookupDestination("news");
            // Both subscribers exist before anything is sent, so each must get all four messages.
            IMessageConsumer listening = Session().CreateConsumer(topic), receiving = Session().CreateConsumer(topic);
            var heard = new List<IMessage>();
            listening.Message += (c, a) => { lock (heard) heard.Add(a.Message); };

            ISession sender = Session();
            // A producer made with a null destination needs the destination on every send.
            IMessageProducer bound = sender.CreateProducer(topic), unbound = sender.CreateProducer(null);
            ITextMessage first = sender.CreateTextMessage("1");
            first.JMSType = "order";
            first.JMSCorrelationID = "c-7";
            first.JMSReplyTo = sender.CreateQueue("replies");
            first.SetStringProperty("who", "me");
            first.SetIntProperty("count", 3);
            first.SetBooleanProperty("ok", true);
            first.SetDoubleProperty("ratio", 0.5);
            bound.Send(first, Constants.DeliveryMode.NON_PERSISTENT, 7, 60000);
            bound.Send(sender.CreateTextMessage("2"));
            unbound.Send(topic, sender.CreateTextMessage("3"));
            unbound.Send(topic, sender.CreateTextMessage("4"), Constants.DeliveryMode.PERSISTENT, 2, 0);

            List<IMessage> received = Drain(receiving);
            Assert.Equal(new[] { "1", "2", "3", "4" }, received.Select(Text));
            // The listener adds from its own thread, so the test waits for all four and reads the
            // list only under the lock.
            MixForwardProcess.Wait(() => { lock (heard) return heard.Count >= 4; }, 5);
            lock (heard)
                Assert.Equal(new[] { "1", "2", "3", "4" }, heard.Select(Text));

            IMessage got = received[0];
            // Send stamps the message ID on the sender's own message object, so it can be compared
            // with the received copy.
            Assert.Equal(first.JMSMessageID, got.JMSMessageID);
            Assert.Equal("order", got.JMSType);
            Assert.Equal("c-7", got.JMSCorrelationID);
            Assert.Equal("replies", ((IQueue)got.JMSReplyTo).QueueName);
            Assert.Equal(7, got.JMSPriority);
            Assert.Equal(Constants.DeliveryMode.NON_PERSISTENT, got.JMSDeliveryMode);
            // The expiration is the send timestamp plus the time to live, so a timestamp of T
            // gives T + 60000.
            Assert.Equal(first.JMSTimestamp + 60000, got.JMSExpiration);
            Assert.Equal("me", got.GetStringProperty("who"));
            Assert.Equal(3, got.GetIntProperty("count"));
            Assert.True(got.GetBooleanProperty("ok"));
            Assert.Equal(0.5, got.GetDoubleProperty("ratio"));
            Assert.Equal("news", ((ITopic)got.JMSDestination).TopicName);
            // The plain Send of "2" takes the default priority of 4, and "4" carries the priority
            // 2 it was sent with.
            Assert.Equal(new[] { 4, 2 }, new[] { received[1].JMSPriority, received[3].JMSPriority });
            // A time to live of 0 leaves the expiration at 0.
            Assert.Equal(0, received[3].JMSExpiration);
            Assert.Equal(Constants.DeliveryMode.PERSISTENT, received[3].JMSDeliveryMode);
        }

        /// <summary>
        /// This is marked serializable so that it can be the body of an object message.
        /// </summary>
        [Serializable]
        public class Parcel
        {
            public string Label;
            public int[] Sizes;
        }

        [Fact]
        public void EveryMessageKindPassesWithItsBody()
        {
            ISession session = Session();
            IQueue queue = session.CreateQueue("kinds");
            IMessageProducer producer = session.CreateProducer(queue);
            IBytesMessage bytes = session.CreateBytesMessage();
            bytes.WriteBytes(new byte[] { 1, 2, 250 });
            bytes.WriteInt(-7);
            IMapMessage map = session.CreateMapMessage();
            map.SetInt("i", 5);
            map.SetString("s", "x");
            map.SetDouble("d", 1.5);
            map.SetBoolean("b", true);
            map.SetBytes("raw", new byte[] { 9 });
            IStreamMessage stream = session.CreateStreamMessage();
            stream.WriteString("a");
            stream.WriteInt(2);
            stream.WriteDouble(3.5);
            stream.WriteBoolean(true);
            producer.Send(session.CreateTextMessage("text"));
            producer.Send(bytes);
            producer.Send(map);
            producer.Send(stream);
            producer.Send(session.CreateObjectMessage(new Parcel { Label = "box", Sizes = new[] { 3, 4 } }));

            // The consumer is created only after the sends, so the queue must have kept all five
            // messages.
            IMessageConsumer consumer = session.CreateConsumer(queue);
            Assert.Equal("text", Text(consumer.Receive(5000)));
            var gotBytes = (IBytesMessage)consumer.Receive(5000);
            var buffer = new byte[3];
            Assert.Equal(3, gotBytes.ReadBytes(buffer));
            Assert.Equal(new byte[] { 1, 2, 250 }, buffer);
            Assert.Equal(-7, gotBytes.ReadInt());
            var gotMap = (IMapMessage)consumer.Receive(5000);
            // GetObject must return each value as the type it was set with.
            Assert.Equal(new object[] { 5, "x", 1.5, true }, new[] { "i", "s", "d", "b" }.Select(gotMap.GetObject));
            Assert.Equal(new byte[] { 9 }, gotMap.GetBytes("raw"));
            var gotStream = (IStreamMessage)consumer.Receive(5000);
            Assert.Equal("a", gotStream.ReadString());
            Assert.Equal(2, gotStream.ReadInt());
            Assert.Equal(3.5, gotStream.ReadDouble());
            Assert.True(gotStream.ReadBoolean());
            var parcel = (Parcel)((IObjectMessage)consumer.Receive(5000)).Object;
            Assert.Equal("box", parcel.Label);
            Assert.Equal(new[] { 3, 4 }, parcel.Sizes);
        }

        /// <summary>A received stream reads on past a null entry and again from the start after Reset; an object reads back as last set.</summary>
        [Fact]
        public void BodiesReadOnPastNullsAndAgainAfterResetOrANewObject()
        {
            ISession session = Session();
            IQueue queue = session.CreateQueue("bodies");
            IStreamMessage stream = session.CreateStreamMessage();
            stream.WriteObject(null);
            stream.WriteBytes(new byte[] { 1, 2, 3 });
            stream.WriteString("end");
            session.CreateProducer(queue).Send(stream);
            var got = (IStreamMessage)session.CreateConsumer(queue).Receive(5000);
            Assert.Null(got.ReadObject());
            // A two-byte buffer takes only part of the three-byte entry, and Reset must still
            // start reading again from the null entry.
            Assert.Equal(2, got.ReadBytes(new byte[2]));
            got.Reset();
            Assert.Null(got.ReadObject());
            var buffer = new byte[4];
            Assert.Equal(3, got.ReadBytes(buffer));
            // Only three bytes are read, so the fourth byte keeps its initial 0.
            Assert.Equal(new byte[] { 1, 2, 3, 0 }, buffer);
            Assert.Equal("end", got.ReadString());

            IObjectMessage parcel = session.CreateObjectMessage(new Parcel { Label = "first" });
            Assert.Equal("first", ((Parcel)parcel.Object).Label);
            // Setting Object replaces the body, which then reads back as the new value.
            parcel.Object = new Parcel { Label = "second" };
            Assert.Equal("second", ((Parcel)parcel.Object).Label);
        }

        /// <summary>Messages wait on the queue for consumers, which take them in turn, each once.</summary>
        [Fact]
        public void QueueKeepsMessagesUntilTakenAndGivesEachToOneConsumerInOrder()
        {
            ISession session = Session();
            var looked = (IQueue)_context.LookupDestination("jobs.queue");
            Send(session, looked, "1", "2", "3", "4", "5", "6");
            // The looked-up queue and a queue created with the same name must reach the same
            // messages.
            IMessageConsumer a = Session().CreateConsumer(looked), b = Session().CreateConsumer(session.CreateQueue("jobs.queue"));
            var fromA = new List<string>();
            var fromB = new List<string>();
            for (int i = 0; i < 3; i++)
            {
                fromA.Add(Text(a.Receive(2000)));
                fromB.Add(Text(b.Receive(2000)));
            }
            // The two consumers take the queued messages in turn, so A gets the odd ones and B the
            // even ones.
            Assert.Equal(new[] { "1", "3", "5" }, fromA);
            Assert.Equal(new[] { "2", "4", "6" }, fromB);
            Assert.Null(a.Receive(300));
            Assert.Null(b.ReceiveNoWait());
        }

        [Fact]
        public void ReceiveCallsReturnTheNextMessageOrNullWhenNoneComesInTime()
        {
            ISession session = Session();
            IQueue queue = session.CreateQueue("sync");
            IMessageConsumer consumer = session.CreateConsumer(queue);
            Assert.Null(consumer.ReceiveNoWait());
            var watch = Stopwatch.StartNew();
            Assert.Null(consumer.Receive(500));
            // The lower bound leaves 50 ms of slack under the 500 ms timeout for timer jitter.
            Assert.InRange(watch.ElapsedMilliseconds, 450, 5000);

            Send(session, queue, "1", "2", "3");
            Assert.Equal("1", Text(consumer.ReceiveNoWait()));
            Assert.Equal("2", Text(consumer.Receive(1000)));
            Assert.Equal("3", Text(consumer.Receive()));
            ISession later = Session();
            // Receive() with no timeout has to block until this send from another session arrives
            // about 300 ms later.
            new Thread(() => { Thread.Sleep(300); Send(later, queue, "4"); }).Start();
            Assert.Equal("4", Text(consumer.Receive()));
        }

        [Fact]
        public void DurableSubscriptionKeepsMessagesWhileClosedUntilUnsubscribed()
        {
            ISession publisher = Session();
            ITopic topic = publisher.CreateTopic("alerts");
            ISession first = Session(clientId: "keeper");
            // The subscription is registered under client ID "keeper" and name "all", then its
            // connection is closed, so the next two sends can only be kept, not delivered.
            first.CreateDurableSubscriber(topic, "all").Close();
            first.Connection.Close();
            Send(publisher, topic, "while closed 1", "while closed 2");

            ISession again = Session(clientId: "keeper");
            IMessageConsumer subscriber = again.CreateDurableSubscriber(topic, "all");
            Assert.Equal(new[] { "while closed 1", "while closed 2" }, Drain(subscriber).Select(Text));
            subscriber.Close();
            again.Unsubscribe("all");
            Send(publisher, topic, "after the end");
            // A subscription recreated after Unsubscribe starts empty and never sees the earlier
            // send.
            Assert.Null(again.CreateDurableSubscriber(topic, "all").Receive(500));
            Assert.Throws<InvalidDestinationException>(() => again.Unsubscribe("unknown"));
        }

        [Fact]
        public void RecoverAndRollbackRedeliverWhatIsNotAcknowledgedAndCommitReleasesSends()
        {
            ISession acknowledging = Session(Constants.SessionMode.CLIENT_ACKNOWLEDGE);
            IQueue queue = acknowledging.CreateQueue("acks");
            Send(acknowledging, queue, "1", "2");
            IMessageConsumer consumer = acknowledging.CreateConsumer(queue);
            Assert.False(consumer.Receive(2000).JMSRedelivered);
            // The second message is received but never acknowledged, so Recover sends both back
            // marked as redelivered.
            consumer.Receive(2000);
            acknowledging.Recover();
            List<IMessage> redelivered = Drain(consumer);
            Assert.Equal(new[] { "1", "2" }, redelivered.Select(Text));
            Assert.All(redelivered, m => Assert.True(m.JMSRedelivered));
            // Acknowledging the later message also covers the earlier one, so the next Recover
            // finds nothing to redeliver.
            redelivered[1].Acknowledge();
            acknowledging.Recover();
            Assert.Null(consumer.Receive(300));

            ISession transacted = Session(Constants.SessionMode.SESSION_TRANSACTED);
            IQueue sent = transacted.CreateQueue("sent"), taken = transacted.CreateQueue("taken");
            IMessageConsumer watcher = Session().CreateConsumer(sent);
            IMessageProducer producer = transacted.CreateProducer(sent);
            producer.Send(transacted.CreateTextMessage("dropped"));
            // A transacted send stays invisible until Commit, and Rollback drops it.
            Assert.Null(watcher.Receive(300));
            transacted.Rollback();
            producer.Send(transacted.CreateTextMessage("committed"));
            transacted.Commit();
            Assert.Equal(new[] { "committed" }, Drain(watcher).Select(Text));

            Send(Session(), taken, "taken");
            IMessageConsumer taker = transacted.CreateConsumer(taken);
            Assert.False(taker.Receive(2000).JMSRedelivered);
            transacted.Rollback();
            IMessage back = taker.Receive(2000);
            Assert.Equal("taken", Text(back));
            Assert.True(back.JMSRedelivered);
            // Once the taken message is committed, a later Rollback must not bring it back.
            transacted.Commit();
            transacted.Rollback();
            Assert.Null(taker.Receive(300));
        }

        [Fact]
        public void SelectorsAndNoLocalChooseWhatArrivesAndOtherSelectorFormsAreRefused()
        {
            ISession own = Session();
            ITopic topic = own.CreateTopic("prices");
            // Only "new5False" passes: 20 is too dear, "old" is excluded, the sold one is
            // excluded, and "no price" has no price to compare.
            IMessageConsumer cheap = own.CreateConsumer(topic, "price < 10 AND NOT (kind = 'old' OR sold = TRUE)");
            // With noLocal set, only messages from other connections arrive, and each Session()
            // call opens its own connection.
            IMessageConsumer notOwn = own.CreateConsumer(topic, null, true);
            IMessageProducer producer = own.CreateProducer(topic);
            foreach (var sample in new[] { Tuple.Create("new", 5, false), Tuple.Create("new", 20, false), Tuple.Create("old", 5, false), Tuple.Create("new", 3, true) })
            {
                // Concatenating the bool gives "False" or "True", so the first sample's text is
                // "new5False".
                ITextMessage message = own.CreateTextMessage(sample.Item1 + sample.Item2 + sample.Item3);
                message.SetStringProperty("kind", sample.Item1);
                message.SetIntProperty("price", sample.Item2);
                message.SetBooleanProperty("sold", sample.Item3);
                producer.Send(message);
            }
            producer.Send(own.CreateTextMessage("no price"));
            ISession other = Session();
            ITextMessage foreign = other.CreateTextMessage("foreign");
            foreign.SetIntProperty("price", 1);
            foreign.SetStringProperty("kind", "new");
            foreign.SetBooleanProperty("sold", false);
            other.CreateProducer(topic).Send(foreign);

            Assert.Equal(new[] { "new5False", "foreign" }, Drain(cheap).Select(Text));
            Assert.Equal(new[] { "foreign" }, Drain(notOwn).Select(Text));
            // LIKE selectors are expected to throw when the consumer is created.
            Assert.Throws<InvalidSelectorException>(() => own.CreateConsumer(topic, "kind LIKE 'o%'"));
        }

        /// <summary>What the transport's writer puts on the wire its reader takes back, and what follows stays in step.</summary>
        [Fact]
        public void MarshalReaderTakesBackCharsLongUtfStringsAndTransportErrorsAsWritten()
        {
            var stream = new MemoryStream();
            var writer = new MarshalWriter(stream, null);
            char[] chars = { 'A', 'é', 'Ж' };
            writer.Write(chars);
            // Each 'x' takes one byte, so the reader must hand back 40000 bytes.
            writer.WriteSTDJavaUTF8String(new string('x', 40000));
            new TransportError(new InvalidOperationException("boom")).Marshal(writer);
            writer.WriteInt(7);
            // Each char goes out as two bytes, high byte first: 'A' is 0x0041, 'é' is 0x00E9 and
            // 'Ж' is 0x0416, which gives these six bytes.
            Assert.Equal(new byte[] { 0, 0x41, 0, 0xE9, 0x04, 0x16 }, stream.ToArray().Take(6));

            stream.Position = 0;
            var reader = new MarshalReader(stream, null);
            Assert.Equal(chars, reader.ReadChars(3));
            Assert.Equal(40000, reader.ReadSTDJavaUTF8StringAsBytes().Length);
            var error = new TransportError();
            error.Unmarshal(reader);
            Assert.Equal(new[] { "InvalidOperationException" }, error.ExceptionNames.Cast<string>());
            Assert.Contains("boom", error.Exception.Message);
            // Reading 7 here proves that the string and the error read back exactly as many bytes
            // as were written, so later fields stay in step.
            Assert.Equal(7, reader.ReadInt());
        }
    }
}
