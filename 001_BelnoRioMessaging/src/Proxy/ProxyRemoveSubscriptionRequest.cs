/*
 * Writes a request to remove a subscription by name: the version-flag mask followed by the name
 * string, with no optional fields.
 */
using BelnoRio.Messaging.Transport;

namespace BelnoRio.Messaging.Proxy
{
	internal sealed class ProxyRemoveSubscriptionRequest : IMarshalWritable
	{
		static readonly int EXTVERSION = 1;
		string name;
		public string Name
		{
			get
			{
				return name;
			}
		}

		MarshalBitMask versionFlags =
			new MarshalBitMask(EXTVERSION);
		
		public ProxyRemoveSubscriptionRequest(string name)
		{
			this.name = name;
		}

        #region IMarshalWritable Members

        public int GetMarshalTypeCode()
        {
            return MarshalReadableFactory.PROXY_REMOVE_SUBSCRIPTION_REQUEST;
        }

        public void Marshal(IMarshalWriter mw)
        {
            versionFlags.Marshal(mw);
            // The name is written without a presence bit, so the encoding of a null name is left
            // to the writer's WriteString.
            mw.WriteString(name);
        }

        #endregion

    }
}
