/*
 * Packages a message for sending through a producer, with an optional destination and send
 * timeout. The constructor turns each optional value into a bit in the version flags. Marshal
 * writes the flags, the message type byte and the message body, then the destination and the
 * timeout only when present, so a reader can parse the same order.
 */
using System;



using BelnoRio.Messaging.Transport;

namespace BelnoRio.Messaging.Proxy
{
	internal sealed class ProxyProducerSendRequest : IMarshalWritable
	{
		
		const int _HAS_TIMEOUT = 1;
		const int _HAS_DESTINATION = 2;

		ProxyMessage message;
		public ProxyMessage Message
		{
			get
			{
				return message;
			}
		}

		ProxyDestination destination;
		public ProxyDestination Destination
		{
			get
			{
				return destination;
			}
		}

		long sendTimeout;
		public long SendTimeout
		{
			get
			{
				return sendTimeout;
			}
		}

		bool noResponse;
		public bool NoResponse
		{
			get
			{
				return noResponse;
			}
		}

		static readonly int EXTVERSION = 1;

		MarshalBitMask versionFlags = 
			new MarshalBitMask(EXTVERSION);

		public ProxyProducerSendRequest(ProxyMessage message,
				ProxyDestination destination, long sendTimeout, 
				int compressionThreshold, bool noResponse)
		{
			this.message = message;
			this.destination = destination;
			
			if (destination != null) 
			{
				versionFlags.SetBit(_HAS_DESTINATION);
				this.destination = destination;
			}

			// A timeout of 0 means none: the bit stays clear and no long is written.
			if (sendTimeout != 0) 
			{
				versionFlags.SetBit(_HAS_TIMEOUT);
				this.sendTimeout = sendTimeout;
			}
			
			this.noResponse = noResponse;
		}

        #region IMarshalWritable Members

        public int GetMarshalTypeCode()
        {
            return MarshalReadableFactory.PROXY_PRODUCER_SEND_REQUEST;
        }

        public void Marshal(IMarshalWriter mw)
        {
            versionFlags.Marshal(mw);
            // The type byte comes before the body so the receiver can pick the message class
            // before unmarshalling it.
            mw.WriteByte(message.Type);
            message.Marshal(mw);
            if (destination != null)
                destination.Marshal(mw);
            if (sendTimeout != 0)
                mw.WriteLong(sendTimeout);
        }

        #endregion

    }
}
