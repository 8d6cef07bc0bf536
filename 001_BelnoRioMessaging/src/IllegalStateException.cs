/*
 * A MessageException subtype. Message.CreateDestination raises it for an unsupported destination
 * type. Only the three-argument constructor sets an error code.
 */
using System;

namespace BelnoRio.Messaging
{
    [Serializable()]
    public class IllegalStateException : MessageException
    {

        public IllegalStateException(String reason, String errorCode, Exception innerException) : base(reason, errorCode,innerException)
        {
        }

        public IllegalStateException(String reason) : base(reason)
        {
        }
    }
}
