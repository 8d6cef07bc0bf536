/*
 * Writes a window-turn request for a session: the version-flag mask, then the sequence number when
 * it is nonzero.
 */
using BelnoRio.Messaging.Transport;

namespace BelnoRio.Messaging.Proxy
{
	internal sealed class ProxySessionWindowTurnRequest : IMarshalWritable
	{
		const int EXTVERSION = 1;
		const int _HAS_SEQUENCENUMBER = 2;

		long sequenceNumber;

		MarshalBitMask versionFlags = new MarshalBitMask(EXTVERSION);

		public ProxySessionWindowTurnRequest(long sequenceNumber)
		{
			if (sequenceNumber != 0)
			{
				versionFlags.SetBit(_HAS_SEQUENCENUMBER);
			}
			this.sequenceNumber = sequenceNumber;
		}

        #region IMarshalWritable Members

        public int GetMarshalTypeCode()
        {
            return MarshalReadableFactory.PROXY_SESSION_WINDOW_TURN_REQUEST;
        }

        public void Marshal(IMarshalWriter mw)
        {
            versionFlags.Marshal(mw);
            // This tests the field, not the bit. The two agree because the constructor sets the
            // bit exactly when the number is nonzero.
            if (sequenceNumber != 0)
                mw.WriteLong(sequenceNumber);
        }

        #endregion


    }
}
