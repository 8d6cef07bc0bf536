/*
 * Reads the proxy's reply to a send, carrying the message id and the header values the server
 * assigned. Unmarshal reads a version-flag mask, rejects any version but EXTVERSION, then reads
 * each field only when its bit is set. The id comes either as a string or, when the WLMESSAGEID
 * bit is set, as a seed and a counter that MessageId later combines with the timestamp.
 */
using System;



using BelnoRio.Messaging.Transport;

namespace BelnoRio.Messaging.Proxy
{
	internal sealed class ProxyProducerSendResponse : IMarshalReadable
	{
		/// <summary>
		/// Bit indexes in the received mask; each marks one optional field in the body.
		/// </summary>
		private const int DELIVERY_MODE_MASK	= 1;
		private const int PRIORITY_MASK			= 2;
		private const int TIME_STAMP_MASK		= 3;
		private const int EXPIRATION_TIME_MASK	= 4;
		private const int TIME_TO_DELIVER_MASK	= 5;
		private const int FLOW_CONTROL_MASK		= 6;
		private const int REDELIVERY_LIMIT_MASK	= 7;
		private const int WLMESSAGEID_MASK		= 8;

		private MarshalBitMask versionFlags;

		private string messageId;
		public string MessageId
		{
			get
			{
                // Example: seed 7, timestamp 1000 and counter 3 give "ID:<7.1000.3>". When the
                // timestamp bit was clear, the -1 default appears in the id.
                if (messageId != null)
                {
                    return messageId;
                }
                else
                {
                    return "ID:<" + seed + "." + timestamp + "." + counter + ">";
                }
			}
		}

		private int deliveryMode = -1;
		public int DeliveryMode
		{
			get
			{
				return deliveryMode;
			}
		}

		private int priority;
		public int Priority
		{
			get
			{
				return priority;
			}
		}

		private int seed;
		private long timestamp;
		private int counter;

		private long expirationTime;
		public long ExpirationTime
		{
			get
			{
				return expirationTime;
			}
		}

		public long Timestamp
		{
			get
			{
				return timestamp;
			}
		}

		private long deliveryTime;
		public long DeliveryTime
		{
			get
			{
				return deliveryTime;
			}
		}

		/// <summary>
		/// Same backing field as DeliveryTime.
		/// </summary>
		public long TimeToDeliver
		{
			get
			{
				return deliveryTime;
			}
		}
		
		private int redeliveryLimit;
		public int RedeliveryLimit
		{
			get
			{
				return redeliveryLimit;
			}
		}

		private long flowControlTime;
		public long FlowControlTime
		{
			get
			{
				return flowControlTime;
			}
		}

		static readonly int EXTVERSION = 1;


        #region IMarshalReadable Members

        public int GetMarshalTypeCode()
        {
            return MarshalReadableFactory.PROXY_PRODUCER_SEND_RESPONSE;
        }

        public void Unmarshal(IMarshalReader mr)
        {
            versionFlags = new MarshalBitMask();
            versionFlags.Unmarshal(mr);

            if (versionFlags.Version != EXTVERSION) 
            {
                throw new IllegalStateException(
                        "Version is incompabible");
            }

            // Either the two ints or the string are read, never both, and the id always comes
            // first in the body.
            if (versionFlags.IsSet(WLMESSAGEID_MASK)) 
            {
                seed = mr.ReadInt();
                counter = mr.ReadInt();
            }
            else
            {
                messageId = mr.ReadString();
            }

            // Missing delivery mode, priority, expiration, timestamp and delivery time are set to
            // -1 rather than left at their previous value.
            if (versionFlags.IsSet(DELIVERY_MODE_MASK))
                deliveryMode = mr.ReadInt();
            else
                deliveryMode = -1;
            if (versionFlags.IsSet(PRIORITY_MASK))
                priority = mr.ReadInt();
            else
                priority = -1;
            if (versionFlags.IsSet(EXPIRATION_TIME_MASK))
                expirationTime = mr.ReadLong();
            else
                expirationTime = -1;

            if (versionFlags.IsSet(TIME_STAMP_MASK))
                timestamp = mr.ReadLong();
            else
                timestamp = -1;
            if (versionFlags.IsSet(TIME_TO_DELIVER_MASK))
                deliveryTime = mr.ReadLong();
            else
                deliveryTime = -1;
            // Redelivery limit and flow-control time have no else branch: when absent, they keep
            // their field defaults of 0.
            if (versionFlags.IsSet(REDELIVERY_LIMIT_MASK))
                redeliveryLimit = mr.ReadInt();
            if (versionFlags.IsSet(FLOW_CONTROL_MASK))
                flowControlTime = mr.ReadLong();
        }

        #endregion

    }
}
