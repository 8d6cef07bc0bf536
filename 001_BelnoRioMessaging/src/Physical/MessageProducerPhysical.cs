/*
 * Client-side half of a message producer. It keeps the producer defaults the server returned at
 * creation, stamps them or per-call values onto each outgoing message, and sends the message's
 * proxy in a blocking request to the remote producer. After the reply it overwrites the message
 * headers with the values the server settled on, and it can pause the calling thread when the
 * server asks for flow control. The defaults are plain fields with no locking.
 */
using System;
using BelnoRio.Messaging.Proxy;
using BelnoRio.Messaging.Transport;

namespace BelnoRio.Messaging.Physical
{
	internal sealed class MessageProducerPhysical : PhysicalBase, IMessageProducer
	{
		private static String SEND_ERROR = "Error sending a message";
		private static String CLOSE_ERROR = "Error closing a producer";

		// JMS producer attributes
		private Constants.DeliveryMode deliveryMode;
		private int priority;
		private long timeToLive;
		private long timeToDeliver;
		
		// BelnoRio JMS producer attributes
		private long	sendTimeOut;
		private string	unitOfOrder;
		private int  compressionThreshold;

		private Destination destination;

		public MessageProducer LogicalMessageProducer
		{
			get { return (MessageProducer) getLogical(); }
		}

        /// <summary>
        /// Every default, including send timeout, unit of order and compression threshold, starts
        /// from the server's create response; the threshold goes through Convert.ToInt32, so a
        /// value that does not fit an int throws.
        /// </summary>
        internal MessageProducerPhysical(
            SessionPhysical  physicalSession,
            ProxyProducerCreateResponse response,
            Destination      destination
        ) : base(physicalSession.transport, physicalSession, response.RemoteProducerId)
		{
			this.deliveryMode = (Constants.DeliveryMode) response.DeliveryMode;
			this.priority = response.Priority;
			this.timeToLive = response.TimeToLive;
			this.timeToDeliver = response.TimeToDeliver;
			this.sendTimeOut = response.SendTimeOut;
			this.unitOfOrder = response.UnitOfOrder;
			this.compressionThreshold = Convert.ToInt32(response.CompressionThreshold);
			this.destination = destination;
		}

		internal override LogicalBase createLogical(LogicalBase logicalParent)
		{
			return new MessageProducer(logicalParent, this);
		}

		public IDestination Destination
		{
			get { return destination; }
		}

		public Constants.DeliveryMode DeliveryMode
		{
			get { return deliveryMode; }
			set { deliveryMode = value; }
		}

		public int Priority
		{
			get { return priority; }
			set { priority = value; }
		}

		public long TimeToLive
		{
			get { return timeToLive; }
			set { timeToLive = value; }
		}

		public void Close()
		{
			ISendHandlerTwoWay twoWay = transport.CreateTwoWay(RemoteServiceId);
			twoWay.Send(new ProxyProducerCloseRequest());
			ProxyVoidResponse response = (ProxyVoidResponse)
				GetResponse(CLOSE_ERROR, twoWay, true /*blocking*/);
		}

		/// <summary>
		/// Overloads without a destination pass null, which sends to the producer's own
		/// destination; overloads without delivery settings use the current default fields.
		/// </summary>
		public void Send(IMessage message)
		{
			Send((IDestination)null, message, deliveryMode, priority, timeToLive);
		}

		public void Send(IMessage message, Constants.DeliveryMode deliveryMode, int priority, long timeToLive)
		{
			Send((IDestination)null, message, deliveryMode, priority, timeToLive);
		}

		public void Send(IDestination destination, IMessage message)
		{
			Send(destination, message, deliveryMode, priority, timeToLive);
		}

		/// <summary>
		/// Works on the caller's message object: the cast to Message throws for any IMessage not
		/// built by this library. Delivery mode, priority and expiration are set before sending and
		/// then replaced by the server's reply, so JMSExpiration first holds the time-to-live and
		/// afterwards the server's expiration time. A nonzero flow-control time in the reply makes
		/// the thread sleep that many milliseconds, cast to int, before returning.
		/// </summary>
		public void Send(IDestination destination, IMessage message, Constants.DeliveryMode deliveryMode, int priority, long timeToLive)
		{
			Message internalMsg = (Message) message;
			internalMsg.JMSDeliveryMode = deliveryMode;
			internalMsg.JMSPriority = priority;
			internalMsg.JMSExpiration = timeToLive;

			// A null destination leaves proxyDest null in the request; the message header
			// afterwards records the producer's own destination instead.
			ProxyDestination proxyDest = null;
			if( destination != null )
				proxyDest = ((Destination)destination).ProxyDestination;

			ProxyProducerSendRequest proxyRequest =  
				new ProxyProducerSendRequest(
					internalMsg.Proxy, 
					proxyDest, 
					sendTimeOut,
					compressionThreshold, 
					false);

			ISendHandlerTwoWay twoWay = transport.CreateTwoWay(RemoteServiceId);
			twoWay.Send(proxyRequest);
			ProxyProducerSendResponse response =  (ProxyProducerSendResponse)
				GetResponse(SEND_ERROR, twoWay, true /*blocking*/);

			// update message header according to the response               
			if (destination != null)
				internalMsg.JMSDestination = destination;
			else
				internalMsg.JMSDestination = this.destination;
			internalMsg.JMSDeliveryMode  = (Constants.DeliveryMode) response.DeliveryMode;
			internalMsg.Proxy.MessageId  = response.MessageId;
			internalMsg.JMSExpiration    = response.ExpirationTime;
			internalMsg.JMSPriority      = response.Priority;
			internalMsg.Proxy.Timestamp = response.Timestamp;
			
			// throttle the sender thread if server responds with a flow control flag
			if (response.FlowControlTime != 0)
				System.Threading.Thread.Sleep((int)response.FlowControlTime);
		}

		/// <summary>
		/// Replaces any previous unit of order with a new random GUID string, so each call yields a
		/// distinct name.
		/// </summary>
		public void SetUnitOfOrder()
		{
			this.unitOfOrder = System.Guid.NewGuid().ToString();
		}

		public string UnitOfOrder
		{
			get { return unitOfOrder; }
			set { unitOfOrder = value; }
		}
	}
}
