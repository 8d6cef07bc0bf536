using System;

namespace BelnoRio.Messaging
{
    /// <summary>
    /// This exception is a subclass of the {@link MessageException} that is thrown unchecked when 
    /// a write operation is not appropriate for the type of Message.
    /// </summary>
    [Serializable()]
    public class MessageNotWriteableException : MessageException
    {
        /// <summary>
        /// Raised by CheckWriteMode when the body is read-only, and by SetObjectProperty when
        /// properties are not writable.
        /// </summary>
        public MessageNotWriteableException(String reason, String errorCode, Exception innerException)
            : base(reason, errorCode, innerException)
        {
        }

        public MessageNotWriteableException(String reason) : base(reason)
        {
        }
    }
}
