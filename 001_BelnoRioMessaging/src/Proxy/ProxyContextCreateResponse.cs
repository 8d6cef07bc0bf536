/*
 * Reply to a context create request: a mask word whose version byte must be 1, followed by the
 * remote context id as a long.
 */
using System;

using BelnoRio.Messaging;
using BelnoRio.Messaging.Transport;
using BelnoRio.Messaging.Util;

namespace BelnoRio.Messaging.Proxy {

	/// <summary>
    /// Unified Messaging
    /// <para>
    /// This is the response for the ProxyContextCreateRequest.
    /// </para>
    /// </summary>
	internal sealed class ProxyContextCreateResponse 
            : IMarshalReadable
	{
		private const int EXTVERSION = 1;

		private long remoteContextId;
		
        internal long RemoteContextId
		{
			get
			{
				return remoteContextId;
			}
		}

		public int GetMarshalTypeCode()
		{
			return MarshalReadableFactory.PROXY_CONTEXT_CREATE_RESPONSE;
		}
	
		public void Unmarshal(IMarshalReader mr)
		{
            MarshalBitMask versionFlags = new MarshalBitMask();
            versionFlags.Unmarshal(mr);

            if(versionFlags.Version != EXTVERSION)
            {
                throw new IllegalStateException("Version is incompabible");
            }

			// Read only after the version check passes; on a mismatch IllegalStateException is
			// thrown and RemoteContextId keeps 0.
			remoteContextId = mr.ReadLong();
		}
	}

}
