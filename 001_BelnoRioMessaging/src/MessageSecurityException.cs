/*
 * A MessageException subtype with no logic. Its constructors hand the reason, error code and inner
 * exception to the base.
 */
using System;

namespace BelnoRio.Messaging
{
    [Serializable()]
    public class MessageSecurityException : MessageException
    {

        public MessageSecurityException(String reason, String errorCode, Exception innerException) : base(reason,errorCode, innerException)
        {
        }

        public MessageSecurityException(String reason) : base(reason)
        {
        }

    }
}
