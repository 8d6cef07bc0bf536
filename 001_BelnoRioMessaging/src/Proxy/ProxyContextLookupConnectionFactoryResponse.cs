/*
 * Reply to a connection factory lookup: after the version check it reads one long, the server-side
 * id of the factory, which ConnectionFactoryPhysical uses as its remote service id.
 */
using System;

using BelnoRio.Messaging;
using BelnoRio.Messaging.Transport;
using BelnoRio.Messaging.Util;

namespace BelnoRio.Messaging.Proxy { 
	/// <summary>
    /// Unified Messaging
    /// <para>
    /// This is the remote proxy class for the ContextRemote.lookupConnectionFactory(...)
    /// method.
    /// </para>
    /// </summary>
internal sealed class ProxyContextLookupConnectionFactoryResponse 
            : IMarshalReadable
	{
		private const int EXTVERSION = 1;

		private long remoteServiceId;
        
        /// <summary>
        /// The property name differs from the field: remoteServiceId holds the factory's id read
        /// from the reply.
        /// </summary>
        public long RemoteConnectionFactoryId
        {
            get
            {
                return remoteServiceId;
            }
        }

		public int GetMarshalTypeCode()
		{
			return MarshalReadableFactory.PROXY_CONTEXT_LOOKUP_CONNECTION_FACTORY_RESPONSE;
		}

		public void Unmarshal(IMarshalReader mr)
		{
            MarshalBitMask versionFlags = new MarshalBitMask();
            versionFlags.Unmarshal(mr);

            if(versionFlags.Version != EXTVERSION)
            {
                throw new IllegalStateException("Version is incompabible");
            }

			remoteServiceId = mr.ReadLong();
		}
	}

}
