using System;

namespace BelnoRio.Messaging
{
    /// <summary>
    /// This exception is a subclass of the {@link MessageException} that is thrown unchecked when
    /// a Message of an inappropriate type for the attempted operation occurs.
    /// </summary>
    [Serializable()]
    public class MessageFormatException : MessageException
    {
       
        /// <summary>
        /// Message throws this for byte, byte[] and char property values and for keys or values the
        /// map rejects. BytesMessage throws it for unsupported WriteObject types.
        /// </summary>
        public MessageFormatException(String reason, String errorCode, Exception innerException):base(reason, errorCode,innerException)
        {
        }

        public MessageFormatException(String reason, Exception innerException) 
            : base(reason, innerException)
        {
        }

        public MessageFormatException(String reason): base(reason)
        {
        }
    }
}
