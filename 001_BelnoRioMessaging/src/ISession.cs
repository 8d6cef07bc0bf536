/*
 * Declares the working contracts of a connection. An ISession is created in a
 * Constants.SessionMode and makes messages, destinations, producers and consumers. Producers send
 * messages to a destination. Consumers hand them back from Receive or raise them through the
 * Message event.
 */
namespace BelnoRio.Messaging
{
    /// <summary>
    /// One thread of work on a connection: it creates messages, producers and consumers, and
    /// acknowledges what its consumers receive as its mode says.
    /// </summary>
    public interface ISession
    {
        IBytesMessage CreateBytesMessage();

        IMapMessage CreateMapMessage();

        IMessage CreateMessage();

        IObjectMessage CreateObjectMessage();

        /// <summary>
        /// The overload with an argument gives the message its object at creation; the other leaves
        /// it to be set through Object.
        /// </summary>
        IObjectMessage CreateObjectMessage(object serializableObject);

        IStreamMessage CreateStreamMessage();

        ITextMessage CreateTextMessage();

        ITextMessage CreateTextMessage(string text);

        bool Transacted { get; }

        Constants.SessionMode SessionMode { get; }

        void Commit();

        void Rollback();

        void Recover();

        void Close();

        /// <summary>
        /// The producer is bound to one destination here; the Send overloads that take an
        /// IDestination name one per call instead.
        /// </summary>
        IMessageProducer CreateProducer(IDestination destination);

        IMessageConsumer CreateConsumer(IDestination destination);

        IMessageConsumer CreateConsumer(IDestination destination, string messageSelector);

        IMessageConsumer CreateConsumer(IDestination destination, string messageSelector, bool noLocal);

        /// <summary>
        /// Durable subscribers take an ITopic, so the compiler rejects a queue here.
        /// </summary>
        IMessageConsumer CreateDurableSubscriber(ITopic topic, string subscriptionName);

        IMessageConsumer CreateDurableSubscriber(ITopic topic, string subscriptionName, string messageSelector, bool noLocal);

        IQueue CreateQueue(string queueName);

        ITopic CreateTopic(string topicName);

        void Unsubscribe(string name);

        IConnection Connection { get; }
    }

    /// <summary>
    /// Receives from a destination, either by Receive calls or through one Message listener.
    /// </summary>
    public interface IMessageConsumer
    {
        event MessageEventHandler Message;

        string MessageSelector { get; }

        IMessage Receive();

        /// <summary>
        /// The timeout is a long, matching the long TimeToLive and JMSExpiration values.
        /// </summary>
        IMessage Receive(long timeout);

        IMessage ReceiveNoWait();

        void Close();

        ISession Session { get; }
    }

    public interface IMessageProducer
    {
        IDestination Destination { get; }

        Constants.DeliveryMode DeliveryMode { get; set; }

        int Priority { get; set; }

        long TimeToLive { get; set; }

        void Close();

        void Send(IMessage message);

        /// <summary>
        /// Delivery mode, priority and time to live given here apply to this call, beside the
        /// producer's properties of the same names.
        /// </summary>
        void Send(IMessage message, Constants.DeliveryMode deliveryMode, int priority, long timeToLive);

        void Send(IDestination destination, IMessage message);

        void Send(IDestination destination, IMessage message, Constants.DeliveryMode deliveryMode, int priority, long timeToLive);

        /// <summary>
        /// SetUnitOfOrder takes no argument, while the UnitOfOrder property takes a caller's
        /// string.
        /// </summary>
        void SetUnitOfOrder();

        string UnitOfOrder { get; set; }
    }
}
