using BelnoRio.Messaging.Transport;

namespace BelnoRio.Messaging.Proxy
{
	/// <summary>
	/// Response with no body. Only its type code matters.
	/// </summary>
	sealed class ProxyVoidResponse : IMarshalReadable
	{
        #region IMarshalReadable Members

        public int GetMarshalTypeCode()
        {
            return 46;
        }

        public void Unmarshal(IMarshalReader mr)
        {
        }

        #endregion

    }
}
