/*
 * Reply to a receive request: a mask word and, when bit 1 is set, one message.
 */
using System;

using BelnoRio.Messaging;
using BelnoRio.Messaging.Transport;
using BelnoRio.Messaging.Util;

namespace BelnoRio.Messaging.Proxy {

	/// <summary>
    /// Unified Messaging
    /// <para>
    /// This is the response to the receive... messages.
    /// </para>
    /// </summary>
	internal sealed class ProxyConsumerReceiveResponse 
            : IMarshalReadable
	{
		private const int EXTVERSION = 1;

		private const int _HAS_MESSAGE = 1;
        private const int _HAS_SEQUENCE = 2;

		private ProxyMessage message;
        /// <summary>
        /// Not read from the stream; it stays -1 until a caller assigns it through the setter.
        /// </summary>
        private long sequenceNumber = -1;
        
        public ProxyMessage Message
        {
            get
            {
                return message;
            }
        }
        
        public long SequenceNumber
        {
            get
            {
                return sequenceNumber;
            }

            set
            {
                sequenceNumber = value;
            }
        }

		public int GetMarshalTypeCode()
		{
			return MarshalReadableFactory.PROXY_CONSUMER_RECEIVE_RESPONSE;
		}

		public void Unmarshal(IMarshalReader mr)
		{
			MarshalBitMask versionFlags = new MarshalBitMask();
            versionFlags.Unmarshal(mr);

            // Any version byte other than 1 is rejected before anything further is read.
            if(versionFlags.Version != EXTVERSION)
            {
                throw new IllegalStateException("Version is incompabible");
            }

			// When bit 1 is clear nothing more is read and Message stays null.
			if(versionFlags.IsSet(_HAS_MESSAGE))
			{
                // A type byte comes first and selects the message built by
                // ProxyMessage.CreateMessage, which then reads its own body from the same reader.
                sbyte type = mr.ReadByte();
                message = ProxyMessage.CreateMessage(type);
                message.Unmarshal(mr);
			}
		}
	}
}
