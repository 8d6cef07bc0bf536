/*
 * A MessageException subtype. BytesMessage raises it when a read hits EndOfStreamException,
 * passing that exception as the inner cause.
 */
using System;

namespace BelnoRio.Messaging
{
    [Serializable()]
    public class MessageEOFException : MessageException
    {
         public MessageEOFException(String reason, String errorCode, Exception innerException):base(reason, errorCode,innerException)
        {
        }

        public MessageEOFException(String reason, Exception innerException) 
            : base(reason, innerException)
        {
        }

        public MessageEOFException(String reason): base(reason)
        {
        }
    }
}
