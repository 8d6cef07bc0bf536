/*
 * Writes a session acknowledge request that can ask for a commit and carry a sequence number. The
 * commit choice travels only as a flag bit. The sequence number sets its own bit and is the only
 * value written after the mask.
 */
using BelnoRio.Messaging.Transport;

namespace BelnoRio.Messaging.Proxy
{
	internal sealed class ProxySessionAcknowledgeRequest : IMarshalWritable
	{
		const int EXTVERSION = 1;

		const int _DO_COMMIT =		1;
		const int _HAS_SEQUENCENUMBER =	2;

		bool doCommit;

		public bool DoCommit
		{
			get
			{
				return doCommit;
			}
		}
		
		long sequenceNumber;

		MarshalBitMask versionFlags = new MarshalBitMask(EXTVERSION);

		public ProxySessionAcknowledgeRequest(long sequenceNumber,
				bool doCommit)
		{
			// Zero means no sequence number, so the bit stays clear and no long is written.
			if (sequenceNumber != 0)
			{
				versionFlags.SetBit(_HAS_SEQUENCENUMBER);
				this.sequenceNumber = sequenceNumber;
			}

			if (doCommit)
			{
				versionFlags.SetBit(_DO_COMMIT);
				this.doCommit = doCommit;
			}
		}

        #region IMarshalWritable Members

        public int GetMarshalTypeCode()
        {
            return MarshalReadableFactory.PROXY_SESSION_ACKNOWLEDGE_REQUEST;
        }

        public void Marshal(IMarshalWriter mw)
        {
            versionFlags.Marshal(mw);
            if (versionFlags.IsSet(_HAS_SEQUENCENUMBER))
                mw.WriteLong(sequenceNumber);
        }

        #endregion

    }
}
