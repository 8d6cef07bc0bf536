/*
 * Reads the server's reply to a destination-create request: a version mask, followed by a
 * destination only when its presence bit is set.
 */
using System;
using IMarshalReadable = BelnoRio.Messaging.Transport.IMarshalReadable;
using IMarshalReader = BelnoRio.Messaging.Transport.IMarshalReader;

using Logger = BelnoRio.Messaging.Util.Logger;

namespace BelnoRio.Messaging.Proxy
{
	/// <summary>Response to a create queue or topic request.</summary>
	sealed class ProxyDestinationCreateResponse : IMarshalReadable
	{
		private const int EXTVERSION = 1;
		private const int _HAS_DESTINATION = 1;

		private ProxyDestination destination;

		public ProxyDestination Destination
		{
			get { return destination; }
		}

		#region wlmsgio.MarshalTypeCode
		
		public int GetMarshalTypeCode()
		{
			return MarshalReadableFactory.PROXY_DESTINATION_CREATE_RESPONSE;
		}
		
		#endregion
		#region wlmsgio.IMarshalReadable

		/// <summary>
		/// Any version other than 1 is rejected with IllegalStateException. When the bit is clear,
		/// Destination stays null.
		/// </summary>
		public void Unmarshal(IMarshalReader mr)
		{
			MarshalBitMask versionFlags = new MarshalBitMask();
			versionFlags.Unmarshal(mr);
			if (versionFlags.Version != EXTVERSION)
			{
				throw new IllegalStateException("Version is incompabible");
			}
			if (versionFlags.IsSet(_HAS_DESTINATION))
			{
				this.destination = new ProxyDestination();
				this.destination.Unmarshal(mr);
			}
		}

		#endregion
	}
}
