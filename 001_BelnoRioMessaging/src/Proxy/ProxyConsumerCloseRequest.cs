/*
 * Request that closes a consumer on the server, optionally carrying a sequence number. The mask
 * word always goes first; a long follows only when the sequence number is nonzero, and bit 2 is
 * set in exactly that case. For version 1 the first word is therefore 0x201 with a number and 0x1
 * without.
 */
using BelnoRio.Messaging;
using BelnoRio.Messaging.Transport;
using BelnoRio.Messaging.Util;

namespace BelnoRio.Messaging.Proxy { 
    /// <summary>
    /// Unified Messaging  
    /// <para>
    /// This is the remote proxy class for the ConsumerRemote.Close method. 
    /// </para>
    /// </summary>
internal sealed class ProxyConsumerCloseRequest 
            : IMarshalWritable
    {
		private const int EXTVERSION = 1;
		private const int _HAS_SEQUENCENUMBER = 2;
		private long sequenceNumber;
		private MarshalBitMask versionFlags = new MarshalBitMask(EXTVERSION);

		public ProxyConsumerCloseRequest(long sequenceNumber)
		{
			if (sequenceNumber != 0)
			{
			    versionFlags.SetBit(_HAS_SEQUENCENUMBER);
			}
			this.sequenceNumber = sequenceNumber;
		}

		public int GetMarshalTypeCode()
		{
			return MarshalReadableFactory.PROXY_CONSUMER_CLOSE_REQUEST;
		}

		public void Marshal(IMarshalWriter mw)
		{
			versionFlags.Marshal(mw);

			if ( sequenceNumber != 0 )
			{
			    mw.WriteLong(sequenceNumber);
			}

		}
	}
	
}
