/*
 * Writes a session recover request that can ask for a rollback and carry a sequence number. The
 * rollback choice exists only as a mask bit. A nonzero sequence number sets its bit and is the
 * single value written after the mask.
 */
using BelnoRio.Messaging.Transport;

namespace BelnoRio.Messaging.Proxy
{
	internal sealed class ProxySessionRecoverRequest : IMarshalWritable
	{
		const int EXTVERSION = 1;

		const int _IS_DO_ROLLBACK =	1;
		const int _HAS_SEQUENCENUMBER = 2;

		long sequenceNumber;
		
		bool doRollback;
		public bool DoRollback
		{
			get
			{
				return doRollback;
			}
		}

		public long SequenceNumber
		{
			get
			{
				return sequenceNumber;
			}
		}

		MarshalBitMask versionFlags = new MarshalBitMask(EXTVERSION);

		public ProxySessionRecoverRequest(long sequenceNumber,
				bool doRollback)
		{
			if (doRollback)
			{
				versionFlags.SetBit(_IS_DO_ROLLBACK);
				this.doRollback = doRollback;
			}

			// Zero counts as no sequence number: SequenceNumber then reads 0 and nothing follows
			// the mask.
			if (sequenceNumber != 0)
			{
				versionFlags.SetBit(_HAS_SEQUENCENUMBER);
				this.sequenceNumber = sequenceNumber;
			}
		}

        #region IMarshalWritable Members

        public int GetMarshalTypeCode()
        {
            return MarshalReadableFactory.PROXY_SESSION_RECOVER_REQUEST;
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
