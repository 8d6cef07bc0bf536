/*
 * Wraps a proxy destination as a queue. IsQueue returns true, IsTopic returns false, and QueueName
 * exposes the base Name.
 */
using BelnoRio.Messaging.Proxy;

namespace BelnoRio.Messaging
{
	sealed class Queue : Destination, IQueue
	{
		internal Queue(ProxyDestination proxyDestination)
			: base(proxyDestination)
		{
		}

		public string QueueName
		{
			get
			{
				return Name;
			}
		}

		public override bool IsQueue
		{
			get
			{
				return true;
			}
		}

		public override bool IsTopic
		{
			get
			{
				return false;
			}
		}

    }
}
