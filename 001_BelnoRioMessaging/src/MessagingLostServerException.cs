using System;

namespace BelnoRio.Messaging
{
    /// <summary>
   /// Unified Messaging  
   /// <para>
   /// This is thrown when the communication with the server goes down 
   /// </para>
   /// @version 1.0
   /// </summary>
[Serializable]
public class MessagingLostServerException : MessageException
    {
        /// <summary>
        /// Carries a reason, an error code and the inner cause.
        /// </summary>
        public MessagingLostServerException(System.String reason, 
                                            System.String errorCode, 
                                            System.Exception innerException)
            : base(reason, errorCode, innerException)
        {
        }

        /// <summary>
        /// Reason only.
        /// </summary>
        public MessagingLostServerException(System.String reason)
            : base(reason)
        {
        }
    }
}
