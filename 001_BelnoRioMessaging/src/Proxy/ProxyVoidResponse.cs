/*
 * Represents a reply with no body: Unmarshal reads nothing, so only the type code identifies it.
 */
using BelnoRio.Messaging.Transport;

namespace BelnoRio.Messaging.Proxy
{
	sealed class ProxyVoidResponse : IMarshalReadable
	{
        #region IMarshalReadable Members

        public int GetMarshalTypeCode()
        {
            return MarshalReadableFactory.PROXY_VOID_RESPONSE;
        }

        public void Unmarshal(IMarshalReader mr)
        {
        }

        #endregion

    }
}
