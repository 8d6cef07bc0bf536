/*
 * Client-side half of a message consumer that forwards each operation to a remote consumer over
 * the transport. Receive calls send a receive request carrying a timeout and block for the reply.
 * Registering or clearing the single listener updates the parent session's listener table and
 * tells the remote side through a set-listener request. Replies go through
 * PhysicalBase.GetResponse, so a transport error reply surfaces as an exception. Listener state is
 * read and changed under the logical object's StateLock, and InvokeMessageListener takes a copy
 * under that lock before calling the handler.
 */
using System;
using BelnoRio.Messaging.Proxy;
using BelnoRio.Messaging.Transport;
using BelnoRio.Messaging.Util;

namespace BelnoRio.Messaging.Physical
{
	internal sealed class MessageConsumerPhysical : PhysicalBase, IMessageConsumer
	{
		private static String	SET_LISTENER_ERROR = "Error setting a listener";
		private static String RECEIVE_ERROR = "Error receiving a message";
        private static String CLOSE_ERROR = "Error closing a consumer";

		private readonly Destination destination;
		private readonly String messageSelector;
		private MessageEventHandler messageListener;

		public MessageConsumer LogicalMessageConsumer
		{
			get { return (MessageConsumer) getLogical(); }
		}

		// Return an "up" cast of logical.physicalParent.
		internal SessionPhysical SessionPhysical
		{
			get { return (SessionPhysical)PhysicalParent; }
		}

		/// <summary>
		/// The remote consumer id from the create response becomes the RemoteServiceId used by
		/// every later request; the base constructor also builds the logical MessageConsumer under
		/// the session's logical object.
		/// </summary>
		internal MessageConsumerPhysical(
			SessionPhysical physicalSessn,
			ProxyConsumerCreateResponse response,
			Destination destination,
			String messageSelector     
		) : base( physicalSessn.transport, physicalSessn, response.RemoteConsumerID)
		{
			this.destination = destination;
			this.messageSelector = messageSelector;
		}

		internal override LogicalBase createLogical(LogicalBase logicalParent)
		{
			return new MessageConsumer((Session)logicalParent, this);
		}

		/// <summary>
		/// Copies the listener under the lock and invokes the copy after the lock is released, so
		/// the handler itself runs outside the lock; a message without a destination is given this
		/// consumer's destination first.
		/// </summary>
		internal void InvokeMessageListener(Message message)
		{
			MessageEventHandler theHandler;
			lock (StateLock)
			{
				theHandler = messageListener;
			}
			if( message.JMSDestination == null )
				message.JMSDestination = destination;
			theHandler( LogicalMessageConsumer, new MessageEventArgs( message ) );
		}

		public event MessageEventHandler Message
		{
			// Adding null clears the current listener, or does nothing if none is set; adding a
			// second non-null listener throws, so replacing a listener needs a remove first.
			add
			{
				lock (StateLock)
				{
					if (value == null)
					{
						if (messageListener == null)
							return;
						SessionPhysical.RemoveListener(this);
						messageListener = null;
						ProxySetListener(false);
					}
					else
					{
						if (messageListener != null)
							throw new NotSupportedException(
								"This even only supports single listener. One listener is already registered. " +
								"If new listener is to be used instead of current listener, remove existing listener " +
								"and then register new listener"
							);
						SessionPhysical.PutListener(this);
						messageListener = value;
						ProxySetListener(true);
					}
				}
			}
			remove
			{
				lock (StateLock)
				{
					// Only the exact delegate currently registered is removed; any other value is
					// logged as a warning and the current listener stays in place.
					if (messageListener != null && value != null && value == messageListener)
					{
						messageListener = null;
						SessionPhysical.RemoveListener(this);
						ProxySetListener(false);
					}
					else
					{
						if (Logger.IsLoggable(Logger.Category.PhysicalMsg, Logger.Level.Warning))
                            Logger.LogWarning("MessageConsumerPhysical.Matching listener not found");
					}
				}
			}
		}

		/// <summary>
		/// Sends the listener flag with the session's last sequence number and blocks until the
		/// remote side answers; the response is only checked for a transport error and is not read
		/// further.
		/// </summary>
		void ProxySetListener(bool hasListener)
		{
			ProxyConsumerSetListenerRequest proxyRequest =  
				new ProxyConsumerSetListenerRequest(hasListener, RemoteServiceId, SessionPhysical.LastSequenceNumber_StateLocked);
			ISendHandlerTwoWay twoWay = transport.CreateTwoWay(RemoteServiceId, RemoteOrderId);
			twoWay.Send(proxyRequest);
			ProxyConsumerSetListenerResponse response = (ProxyConsumerSetListenerResponse)
				GetResponse(SET_LISTENER_ERROR, twoWay, true/*blocking*/);
		}

		public string MessageSelector
		{
			get { return messageSelector; }
		}

		public IMessage Receive()
		{
			return Receive(-1);
		}

		/// <summary>
		/// Receive() passes -1 and ReceiveNoWait() passes 0, and the request carries the value
		/// unchanged while the call blocks for the reply. A null message in the reply returns null;
		/// otherwise the message gets this consumer's destination and is handed to the session,
		/// under the lock, for possible acknowledgement.
		/// </summary>
		public IMessage Receive(long timeout)
		{
			ProxyConsumerReceiveRequest proxyRequest =  
				new ProxyConsumerReceiveRequest(timeout);
			ISendHandlerTwoWay twoWay = transport.CreateTwoWay(RemoteServiceId, RemoteOrderId);
			twoWay.Send(proxyRequest);
			ProxyConsumerReceiveResponse response =  (ProxyConsumerReceiveResponse)
				GetResponse(RECEIVE_ERROR, twoWay, true/*blocking*/);

			if (response.Message == null)
				return null;
			
			Message message = BelnoRio.Messaging.Message.CreateMessage(response.Message);
			message.JMSDestination = destination;
			lock (StateLock)
			{
				SessionPhysical.PotentiallyAcknowledgeSyncMessage(message);
			}
			return message;
		}

		public IMessage ReceiveNoWait()
		{
			return Receive(0);
		}

		/// <summary>
		/// Drops the listener from the session before telling the remote consumer to close, passing
		/// the session's last sequence number; this request uses the service id alone, without the
		/// order id.
		/// </summary>
		public void Close()
		{
			SessionPhysical.RemoveListener(this);
			ISendHandlerTwoWay twoWay = transport.CreateTwoWay(RemoteServiceId);
			twoWay.Send(new ProxyConsumerCloseRequest(SessionPhysical.LastSequenceNumber_StateLocked));
			ProxyVoidResponse response = (ProxyVoidResponse)
				GetResponse(CLOSE_ERROR, twoWay, true/*blocking*/);
		}
		
		public ISession Session
		{
			get { return (ISession)PhysicalParent; }
		}
	}
}
