/*
 * Writes the request that asks the proxy to open a session. The transacted and XA choices travel
 * only as bits in the version-flag mask. The acknowledge mode and the listener service id are
 * always written after the mask, in that order.
 */
using BelnoRio.Messaging.Transport;

namespace BelnoRio.Messaging.Proxy
{
	internal sealed class ProxySessionCreateRequest : IMarshalWritable
	{
		private const int TRANSACTED_MASK = 1;
		private const int XA_SESSION_MASK = 2;

		private bool transacted;
		public bool Transacted
		{
			get
			{
				return transacted;
			}
		}

		private bool xaSession;
		public bool XASession
		{
			get
			{
				return xaSession;
			}
		}

		private int acknowledgeMode;
		public int AcknowledgeMode
		{
			get
			{
				return acknowledgeMode;
			}
		}

		static readonly int EXTVERSION = 1;

		MarshalBitMask versionFlags =
					new MarshalBitMask(EXTVERSION);

		long sessionMsgListenerServiceId;

        public ProxySessionCreateRequest(bool transacted, bool xaSession, int acknowledgeMode, long sessionMsgListenerServiceId)
        {
            // A false value leaves both the bit and the field clear, so the flags alone carry both
            // options.
            if (transacted)
            {
                versionFlags.SetBit(TRANSACTED_MASK);
                this.transacted = transacted;
            }
            if (xaSession)
            {
                versionFlags.SetBit(XA_SESSION_MASK);
                this.xaSession = xaSession;
            }
            this.acknowledgeMode = acknowledgeMode;
            this.sessionMsgListenerServiceId = sessionMsgListenerServiceId;
        }

        #region IMarshalWritable Members

        public int GetMarshalTypeCode()
        {
            return MarshalReadableFactory.PROXY_SESSION_CREATE_REQUEST;
        }

        public void Marshal(IMarshalWriter mw)
        {
            versionFlags.Marshal(mw);
            // Both values are written whatever the flags say, so the reader can always expect an
            // int followed by a long.
            mw.WriteInt(acknowledgeMode);
            mw.WriteLong(sessionMsgListenerServiceId);
        }

        #endregion


    }
}
