/*
 * Reads the remote context's answer to a destination lookup and turns it into a client
 * destination. Unmarshal checks that the version in the leading bit mask is 1, then fills a new
 * ProxyDestination from the rest of the stream, and newDestination wraps that in a Queue or a
 * Topic. The settable property exposes the same ProxyDestination.
 */
using System;
using BelnoRio.Messaging.Transport;

namespace BelnoRio.Messaging.Proxy
{

    public sealed class ProxyContextLookupDestinationResponse :
        IMarshalReadable
    {
        private static readonly int EXTVERSION = 1;

        private ProxyDestination proxyDestination;
        /// <summary>
        /// Only the queue flag decides the wrapper, so a temporary queue also becomes a Queue, a
        /// temporary topic a Topic, and a type byte that matched no case in ProxyDestination leaves
        /// the flag false and yields a Topic.
        /// </summary>
        internal Destination newDestination()
        {
            if (proxyDestination.IsQueue)
            {
                return new Queue(proxyDestination);
            }
            else
            {
                return new Topic(proxyDestination);
            }
        }

        public ProxyDestination ProxyDestination
        {
            get
            {
                return proxyDestination;
            }
            set
            {
                this.proxyDestination = value;
            }
        }

        public int GetMarshalTypeCode()
        {
            return MarshalReadableFactory.PROXY_CONTEXT_LOOKUP_DESTINATION_RESPONSE;
        }

        public void Unmarshal(IMarshalReader mr)
        {
            MarshalBitMask versionFlags = new MarshalBitMask();
            versionFlags.Unmarshal(mr);
            // A version other than 1 throws before anything else is read, leaving proxyDestination
            // unchanged.
            if (versionFlags.Version != EXTVERSION)
            {
                throw new IllegalStateException(
                        "Version is incompabible");
            }
            proxyDestination = new ProxyDestination();
            proxyDestination.Unmarshal(mr);
        }
    }
}
