using System;

namespace BelnoRio.Messaging
{
    /// <summary>
    /// This exception is a subclass of the {@link MessageException} that is thrown unchecked when 
    /// a read operation is not appropriate for the type of Message.
    /// </summary>
    [Serializable()]
    public class MessageNotReadableException : MessageException
    {
        /// <summary>
        /// Message.CheckReadMode raises this while the body is still writable, that is, until Reset
        /// switches it to read mode.
        /// </summary>
        public MessageNotReadableException(String reason, String errorCode, Exception innerException):base(reason, errorCode,innerException)
        {
        }

        public MessageNotReadableException(String reason): base(reason)
        {
        }
    }
}
