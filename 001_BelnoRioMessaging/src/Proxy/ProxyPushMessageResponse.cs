/*
 * Writes an acknowledgement of a pushed message; its body is only the version-flag mask.
 */
using BelnoRio.Messaging.Transport;

namespace BelnoRio.Messaging.Proxy
{
	sealed class ProxyPushMessageResponse : IMarshalWritable
	{
		const int EXTVERSION = 1;
		/// <summary>
		/// One static mask is shared by every instance. No bits are set on it, so every response
		/// writes the same bytes.
		/// </summary>
		static readonly MarshalBitMask versionFlags = new MarshalBitMask(EXTVERSION);

        #region IMarshalWritable Members

        public int GetMarshalTypeCode()
        {
            return MarshalReadableFactory.PROXY_PUSH_MESSAGE_RESPONSE;
        }

        public void Marshal(IMarshalWriter mw)
        {
            versionFlags.Marshal(mw);
        }

        #endregion

    }
}
