/*
 * A MessageException subtype whose two constructors only forward their arguments; the short form
 * leaves the error code null.
 */
using System;

namespace BelnoRio.Messaging
{
    [Serializable()]
    public class ResourceAllocationException : MessageException
    {

        public ResourceAllocationException(String reason, String errorCode, Exception innerException) : base(reason, errorCode, innerException)
        {
        }

        public ResourceAllocationException(String reason) : base(reason)
        {
        }
    }
}
