/*
 * Wraps a ProxyDestination received from the remote context and answers name, type, temporary flag
 * and creation argument by reading straight through to it, while each subclass supplies IsQueue
 * and IsTopic itself.
 */
using BelnoRio.Messaging.Proxy;

namespace BelnoRio.Messaging
{
    internal abstract class Destination : IDestination
    {	
        public abstract bool IsQueue { get; }

        public abstract bool IsTopic { get; }

        public ProxyDestination ProxyDestination
        {
            get
            {
                return proxyDestination;
            }
        }

        public string Name
        {
            get
            {
                return proxyDestination.Name;
            }
        }

        public string CreateDestinationArgument
        {
            get
            {
                return proxyDestination.CreateDestinationArgument;
            }
        }

        /// <summary>
        /// The wrapped ProxyDestination is stored as given and never replaced, so every property
        /// reflects whatever that object last unmarshaled.
        /// </summary>
        internal Destination(ProxyDestination proxyDestination)
        {
            this.proxyDestination = proxyDestination;
        }

        public Constants.DestinationType DestinationType
        {
            get
            {
                return proxyDestination.DestinationType;
            }
        }

        public bool IsTemporary
        {
            get
            {
                return proxyDestination.IsTemporary;
            }
        }

        public override string ToString()
        {
            return "Destination(" + proxyDestination + ")";
        }

        private ProxyDestination proxyDestination;
    }
}
