using BelnoRio.Messaging.Util;
using BelnoRio.Messaging.Proxy;

namespace BelnoRio.Messaging
{
	/// <summary> 
    /// Topics are destinations to which client applications can publish messages and from which 
	/// client applications can receive messages. Topic support adheres to the standard publish / 
	/// subscribe paradigm as defined in the JMS specification. Any number of senders can publish 
	/// messages to a given topic. Any number of receivers can subscribe to the messages 
	/// delivered to that topic.
	/// </summary>
	internal sealed class Topic : Destination, ITopic
    {
		internal Topic(ProxyDestination proxyDestination) : base(proxyDestination)
		{
		}
        
        /// <summary>
        /// TopicName is the destination name from the base class, returned unchanged.
        /// </summary>
        public string TopicName
        {
            get
            {
                return base.Name;
            }
        }

        /// <summary>
        /// These two flags are fixed for this class: a topic always reports IsTopic true and never
        /// reports itself as a queue.
        /// </summary>
        public override bool IsTopic
        {
            get
            {
                return true;
            }
        }

        public override bool IsQueue
        {
            get
            {
                return false;
            }
        }
    }
}
