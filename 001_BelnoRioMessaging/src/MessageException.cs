/*
 * Every exception type listed here derives from this class. Besides the reason and inner exception
 * handed to ApplicationException, it keeps an error code. Only the three-argument constructor
 * fills that code; the others set it to null.
 */
using System;

namespace BelnoRio.Messaging
{
    /// <summary>
    /// Base exception for messaging errors, optionally carrying an error code.
    /// </summary>
    [Serializable()]
    public class MessageException : ApplicationException
    {

        private String errorCode;

        public String ErrorCode
        {
          get { return errorCode; }
        }


        public MessageException(String reason, String errorCode, Exception innerException)
            : base(reason, innerException)
                    {
        this.errorCode = errorCode;
        }


        public MessageException(String reason, Exception innerException)
            : base(reason, innerException)
        {
            this.errorCode = null;
        }

        public MessageException(String reason)  : base(reason)
        {
            this.errorCode = null;
        }
    }
}
