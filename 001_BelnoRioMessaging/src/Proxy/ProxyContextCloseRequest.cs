/*
 * Request that closes a remote context; what it sends is the mask word alone.
 */
using BelnoRio.Messaging;
using BelnoRio.Messaging.Transport;
using BelnoRio.Messaging.Util;

namespace BelnoRio.Messaging.Proxy { 
	/// <summary>
    /// Unified Messaging
    /// <para>
    /// This is the remote proxy class for the ContextRemote.close...
    ///  methods.
    /// </para>
    /// </summary>
	internal sealed class ProxyContextCloseRequest 
            : IMarshalWritable
	{
		private const int EXTVERSION = 1;

		private const int _IS_CLOSE_ALL = 1;

		private bool closeAll;
		
        public bool CloseAll
		{
			get
			{
				return closeAll;
			}
		}


		private MarshalBitMask versionFlags = new MarshalBitMask(EXTVERSION);

		public ProxyContextCloseRequest(bool closeAll)
		{
			if (closeAll)
			{
				// closeAll travels only as bit 1, making the word 0x101 for version 1 instead of
				// 0x1; the flag has no separate value on the wire.
				versionFlags.SetBit(_IS_CLOSE_ALL);
				this.closeAll = closeAll;
			}
		}

        /// <summary>
        /// Same as passing false: bit 1 stays clear.
        /// </summary>
        public ProxyContextCloseRequest()
        {
        }

        public int GetMarshalTypeCode()
		{
			return MarshalReadableFactory.PROXY_CONTEXT_CLOSE_REQUEST;
		}

		public void Marshal(IMarshalWriter mw)
		{
			versionFlags.Marshal(mw);
		}
	}

}
