/*
 * Request to receive from a consumer, where the timeout chooses one of three mask bits. A timeout
 * of 0 sets bit 3, -1 sets bit 2, and any other value, negatives included, sets bit 1. Only that
 * last case writes the timeout as a long after the mask word. For example 500 gives the word 0x101
 * followed by 500, while 0 gives 0x401 alone.
 */
using BelnoRio.Messaging;
using BelnoRio.Messaging.Transport;
using BelnoRio.Messaging.Util;

namespace BelnoRio.Messaging.Proxy {
	/// <summary>
    /// Unified Messaging
    /// <para>
    /// This is the remote proxy class for the ConsumerRemote.receive... methods.
    /// </para>
    /// </summary>
	internal sealed class ProxyConsumerReceiveRequest 
            : IMarshalWritable
	{
		private const int EXTVERSION = 1;

		private const int _HAS_TIMEOUT = 1;
		private const int _IS_TIMEOUT_NEVER = 2;
		private const int _IS_TIMEOUT_NO_WAIT = 3;

        private long timeout;
        
        public long Timeout
        {
            get
            {
                return timeout;
            }
        }


		private MarshalBitMask versionFlags = new MarshalBitMask(EXTVERSION);

		public ProxyConsumerReceiveRequest(long timeout)
		{
			if ( timeout == 0 )
			{
				versionFlags.SetBit(_IS_TIMEOUT_NO_WAIT);
			}
			else if ( timeout == -1 )
			{ 
				versionFlags.SetBit(_IS_TIMEOUT_NEVER);
			}
			else
			{
				versionFlags.SetBit(_HAS_TIMEOUT);
			}

			this.timeout = timeout;
		}

		public int GetMarshalTypeCode()
		{
			return MarshalReadableFactory.PROXY_CONSUMER_RECEIVE_REQEUST;
		}

		public void Marshal(IMarshalWriter mw)
		{
			versionFlags.Marshal(mw);

			if(versionFlags.IsSet(_HAS_TIMEOUT))
			{
				mw.WriteLong(timeout);
			}
		}
	}
}
