using System;

namespace BelnoRio.Messaging
{
    /// <summary>
   /// Unified Messaging  
   /// <para>
   /// This is thrown when an attempt is made to use a closed connection, session
   /// and etc. 
   /// </para>
   /// @version 1.0
   /// </summary>
[Serializable]
public class MessagingAlreadyClosedException : MessageException
    {
        /// <summary>
        /// Carries a reason, an error code and the inner cause.
        /// </summary>
        public MessagingAlreadyClosedException(System.String reason, 
                                            System.String errorCode, 
                                            System.Exception innerException)
            : base(reason, errorCode, innerException)
        {
        }

        /// <summary>
        /// Reason only.
        /// </summary>
        public MessagingAlreadyClosedException(System.String reason)
            : base(reason)
        {
        }
    }
}
