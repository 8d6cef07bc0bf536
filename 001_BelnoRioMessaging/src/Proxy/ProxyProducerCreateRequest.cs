/*
 * Builds the request asking the proxy to create a producer, optionally for one destination. The
 * constructor sets a presence bit in the version flags, and Marshal writes the flags before the
 * destination so the reader knows whether one follows.
 */
using BelnoRio.Messaging.Transport;

namespace BelnoRio.Messaging.Proxy
{
	internal sealed class ProxyProducerCreateRequest : IMarshalWritable
	{
		
		const int _HAS_DESTINATION = 1;

		ProxyDestination destination;
		public ProxyDestination Destination
		{
			get
			{
				return destination;
			}
		}

		static readonly int EXTVERSION = 1;

		MarshalBitMask versionFlags =
			new MarshalBitMask(EXTVERSION);

		public ProxyProducerCreateRequest(IDestination destination)
		{
			if (destination != null)
			{
				versionFlags.SetBit(_HAS_DESTINATION);
				// The cast requires the library's own Destination type; any other IDestination
				// implementation throws InvalidCastException.
				this.destination = ((Destination)destination).ProxyDestination;
			}

		}

        #region IMarshalWritable Members

        public int GetMarshalTypeCode()
        {
            return MarshalReadableFactory.PROXY_PRODUCER_CREATE_REQUEST;
        }

        public void Marshal(IMarshalWriter mw)
        {
            versionFlags.Marshal(mw);
            if (destination != null)
                destination.Marshal(mw);
        }

        #endregion

    }
}
