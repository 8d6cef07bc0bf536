/*
 * Reads the proxy's reply to a producer-create request: the remote producer id and the producer's
 * default send settings. Unmarshal reads a version-flag mask first, rejects any version other than
 * EXTVERSION, then reads four fixed fields. Further fields are read only when the extensions bit
 * is set. Within them, the unit of order and the compression threshold each need their own bit as
 * well, and absent fields keep their defaults (null or 0).
 */
using System;


using BelnoRio.Messaging.Transport;

namespace BelnoRio.Messaging.Proxy
{
	internal sealed class ProxyProducerCreateResponse : IMarshalReadable
	{
		
		/// <summary>
		/// Bit indexes tested in the received version-flag mask.
		/// </summary>
		const int _HAS_EXTENSIONS = 1;
		const int _HAS_DEFAULT_UOO = 2;
		const int _HAS_COMPRESSION_THRESHOLD = 3;

		long remoteProducerId;
		public long RemoteProducerId
		{
			get
			{
				return remoteProducerId;
			}
		}

		int deliveryMode;
		public int DeliveryMode
		{
			get
			{
				return deliveryMode;
			}
		}

		int priority;
		public int Priority
		{
			get
			{
				return priority;
			}
		}

		long timeToLive;
		public long TimeToLive
		{
			get
			{
				return timeToLive;
			}
		}

		long timeToDeliver;
		public long TimeToDeliver
		{
			get
			{
				return timeToDeliver;
			}
		}

		long sendTimeOut;
		public long SendTimeOut
		{
			get
			{
				return sendTimeOut;
			}
		}

		string unitOfOrder;
		public string UnitOfOrder
		{
			get
			{
				return unitOfOrder;
			}
		}

		long compressionThreshold;
		public long CompressionThreshold
		{
			get
			{
				return compressionThreshold;
			}
		}
		
		static readonly int EXTVERSION = 1;

		bool hasExtensions = false;

        #region IMarshalReadable Members

        public int GetMarshalTypeCode()
        {
            return 2;
        }

        public void Unmarshal(IMarshalReader mr)
        {
            MarshalBitMask versionFlags = new MarshalBitMask();
            versionFlags.Unmarshal(mr);

            if (versionFlags.Version != EXTVERSION) 
            {
                throw new IllegalStateException(
                        "Version is incompabible");
            }

            if (versionFlags.IsSet(_HAS_EXTENSIONS))
                hasExtensions = true;

            remoteProducerId = mr.ReadLong();
            deliveryMode = mr.ReadInt();
            priority = mr.ReadInt();
            timeToLive = mr.ReadLong();

            // Order matters: time-to-deliver and send timeout come before the optional unit of
            // order, which comes before the compression threshold. Reading them out of order would
            // misalign every later field.
            if (hasExtensions) 
            {
                timeToDeliver = mr.ReadLong();
                sendTimeOut = mr.ReadLong();

                if (versionFlags.IsSet(_HAS_DEFAULT_UOO)) 
                {
                    unitOfOrder = mr.ReadString();
                }

                if (versionFlags.IsSet(_HAS_COMPRESSION_THRESHOLD)) 
                {
                    compressionThreshold = mr.ReadLong();
                }
            }
        }

        #endregion

    }
}
