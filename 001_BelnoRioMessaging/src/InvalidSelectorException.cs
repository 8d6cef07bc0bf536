/*
 * A MessageException subtype with only forwarding constructors: reason alone, or reason with an
 * error code and an inner exception.
 */
using System;

namespace BelnoRio.Messaging
{
    [Serializable()]
    public class InvalidSelectorException : MessageException
    {

        public InvalidSelectorException(String reason, String errorCode, Exception innerException) : base(reason, errorCode,innerException)
        {
        }

        public InvalidSelectorException(String reason) : base(reason)
        {
        }
    }
}
