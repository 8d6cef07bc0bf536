/*
 * Request to close a producer. Its wire form is only a version-1 mask, with no flag bits set and
 * no other fields.
 */
using IMarshalWritable = BelnoRio.Messaging.Transport.IMarshalWritable;
using IMarshalWriter = BelnoRio.Messaging.Transport.IMarshalWriter;

using Logger = BelnoRio.Messaging.Util.Logger;

namespace BelnoRio.Messaging.Proxy
{
	/// <summary>Request to close producer.</summary>
	sealed class ProxyProducerCloseRequest : IMarshalWritable
	{
		private const int EXTVERSION = 1;

		#region wlmsgio.MarshalTypeCode
		
		public int GetMarshalTypeCode()
		{
			return MarshalReadableFactory.PROXY_PRODUCER_CLOSE_REQUEST;
		}
		
		#endregion
		#region wlmsgio.IMarshalWritable

		public void Marshal(IMarshalWriter mw)
		{
			versionFlags.Marshal(mw);
		}

		#endregion

		/// <summary>
		/// Created at version 1 and never given any bits, so Marshal always writes the same bare
		/// mask.
		/// </summary>
		private MarshalBitMask versionFlags = new MarshalBitMask(EXTVERSION);
	}
}
