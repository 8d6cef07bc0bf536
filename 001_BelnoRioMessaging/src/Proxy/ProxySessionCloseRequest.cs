/*
 * Writes a session close request: the version-flag mask, followed by the sequence number only when
 * it is nonzero.
 */
using BelnoRio.Messaging.Transport;

namespace BelnoRio.Messaging.Proxy
{
	internal sealed class ProxySessionCloseRequest : IMarshalWritable
	{
		const int EXTVERSION = 1;

		const int _HAS_SEQUENCENUMBER = 1;

		long sequenceNumber;
        
		MarshalBitMask versionFlags = new MarshalBitMask(EXTVERSION);

		public ProxySessionCloseRequest(long sequenceNumber)
		{
			if (sequenceNumber != 0)
			{
				versionFlags.SetBit(_HAS_SEQUENCENUMBER);
				this.sequenceNumber = sequenceNumber;
			}
		}

        #region IMarshalWritable Members

        public int GetMarshalTypeCode()
        {
            return MarshalReadableFactory.PROXY_SESSION_CLOSE_REQUEST;
        }

        public void Marshal(IMarshalWriter mw)
        {
            versionFlags.Marshal(mw);
            // Testing the bit rather than the field keeps the body in step with what the mask
            // tells the reader.
            if (versionFlags.IsSet(_HAS_SEQUENCENUMBER))
                mw.WriteLong(sequenceNumber);
        }

        #endregion

    }
}
