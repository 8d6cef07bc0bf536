using System;

using BelnoRio.Messaging;
using BelnoRio.Messaging.Transport;
using BelnoRio.Messaging.Util;

namespace BelnoRio.Messaging.Proxy {

    /// <summary>
    /// Unified Messaging
    /// <para>
    /// This interface defines the response by the server against the 
    /// requests defined by the method Session.createConsumer(...)
    /// </para>
    /// </summary>
	internal sealed class ProxyConsumerCreateResponse 
            : IMarshalReadable
	{
		private const int EXTVERSION = 1;

		private long remoteConsumerId;
        
        internal long RemoteConsumerID
        {
            get
            {
                return remoteConsumerId;
            }
        }

		public int GetMarshalTypeCode()
		{
			return MarshalReadableFactory.PROXY_CONSUMER_CREATE_RESPONSE;
		}

		/// <summary>
		/// Version byte checked first; the consumer ID the server assigned follows.
		/// </summary>
		public void Unmarshal(IMarshalReader mr)
		{
            MarshalBitMask versionFlags = new MarshalBitMask();
            versionFlags.Unmarshal(mr);

            if(versionFlags.Version != EXTVERSION)
            {
                throw new IllegalStateException("Version is incompabible");
            }

			remoteConsumerId = mr.ReadLong();
		}
	}

}
