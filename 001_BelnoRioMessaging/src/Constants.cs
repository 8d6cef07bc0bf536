namespace BelnoRio.Messaging
{
    /// <summary>
    /// Session, delivery and destination kinds. A session mode travels to the server as its integer
    /// value, and a delivery mode is stored in the proxy message as its integer value.
    /// </summary>
    public static class Constants
    {
        public enum SessionMode
        {
            AUTO_ACKNOWLEDGE = 1,
            CLIENT_ACKNOWLEDGE = 2,
            DUPS_OK_ACKNOWLEDGE = 3,
            NO_ACKNOWLEDGE = 4,
            SESSION_TRANSACTED = 5
        }

        public enum DeliveryMode
        {
            NON_PERSISTENT = 1,
            PERSISTENT = 2
        }

        public enum DestinationType
        {
            Queue,
            Topic,
            TemporaryQueue,
            TemporaryTopic
        }
    }

    /// <summary>
    /// Message body kinds; each value equals the ProxyMessage *MESSAGEIMPL code sent before the body.
    /// </summary>
    public enum MessageType
    {
        NULL = 0,
        BYTES = 1,
        HDR = 2,
        MAP = 3,
        OBJECT = 4,
        STREAM = 5,
        TEXT = 6
    }
}
