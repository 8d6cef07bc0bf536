/*
 * Empty reply to a set-listener request: only the mask words are read and checked, and no other
 * field follows.
 */
using System;

using BelnoRio.Messaging;
using BelnoRio.Messaging.Transport;
using BelnoRio.Messaging.Util;

namespace BelnoRio.Messaging.Proxy {

	/// <summary>
	/// Unified Messaging
	/// <para>
	/// empty void response.
	/// </para>
	/// </summary>
	internal sealed class ProxyConsumerSetListenerResponse 
            : IMarshalReadable
	{
		private const int EXTVERSION = 1;

		public int GetMarshalTypeCode()
		{
			return MarshalReadableFactory.PROXY_CONSUMER_SET_LISTENER_RESPONSE;
		}

		public void Unmarshal(IMarshalReader mr)
		{
            MarshalBitMask versionFlags = new MarshalBitMask();
            versionFlags.Unmarshal(mr);

            // A version byte other than 1 throws IllegalStateException; any extension words have
            // already been consumed by MarshalBitMask.Unmarshal.
            if(versionFlags.Version != EXTVERSION)
            {
                throw new IllegalStateException("Version is incompabible");
            }
		}
	}

}
