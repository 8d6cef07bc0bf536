/*
 * Client side of a remote session. It speaks to the server over the transport and doubles as the
 * transport service that receives pushed messages. Session operations (acknowledge, commit,
 * rollback, recover, close, and creating producers, consumers, queues and topics) each send a
 * request; the two-way ones block in GetResponse for the reply. Pushed batches arrive in
 * IServiceOneWay.Invoke, which hands each message to PushOne under exclusive data-transfer access
 * to the logical session's state lock. PushOne dispatches to the consumer listener registered for
 * the message's remote consumer id, auto-acknowledges in AUTO and DUPS_OK modes, and may otherwise
 * send a window-turn notice. Sequence numbers, pipeline generation, the listener map and the
 * parked push handler are shared state guarded by StateLock.
 */
using System;
using System.Collections.Generic;
using Constants = BelnoRio.Messaging.Constants;
using Logger = BelnoRio.Messaging.Util.Logger;
using PrimitiveMap = BelnoRio.Messaging.Util.PrimitiveMap;
using Exclusive = BelnoRio.Messaging.Util.Exclusive;
using ISendHandlerOneWay = BelnoRio.Messaging.Transport.ISendHandlerOneWay;
using ISendHandlerTwoWay = BelnoRio.Messaging.Transport.ISendHandlerTwoWay;
using IMarshalReadable = BelnoRio.Messaging.Transport.IMarshalReadable;
using IMarshalWritable = BelnoRio.Messaging.Transport.IMarshalWritable;
using IMarshalReader = BelnoRio.Messaging.Transport.IMarshalReader;
using IMarshalWriter = BelnoRio.Messaging.Transport.IMarshalWriter;
using IReceivedOneWay = BelnoRio.Messaging.Transport.IReceivedOneWay;
using IReceivedTwoWay = BelnoRio.Messaging.Transport.IReceivedTwoWay;
using IService = BelnoRio.Messaging.Transport.IService;
using IServiceOneWay = BelnoRio.Messaging.Transport.IServiceOneWay;
using IServiceTwoWay = BelnoRio.Messaging.Transport.IServiceTwoWay;
using TransportError = BelnoRio.Messaging.Transport.TransportError;
using ProxyVoidResponse = BelnoRio.Messaging.Proxy.ProxyVoidResponse;
using ProxyPushMessageRequest = BelnoRio.Messaging.Proxy.ProxyPushMessageRequest;
using ProxyPushMessageListRequest = BelnoRio.Messaging.Proxy.ProxyPushMessageListRequest;
using ProxyDestinationCreateRequest = BelnoRio.Messaging.Proxy.ProxyDestinationCreateRequest;
using ProxyDestinationCreateResponse = BelnoRio.Messaging.Proxy.ProxyDestinationCreateResponse;
using ProxyConsumerCreateRequest = BelnoRio.Messaging.Proxy.ProxyConsumerCreateRequest;
using ProxyConsumerCreateResponse = BelnoRio.Messaging.Proxy.ProxyConsumerCreateResponse;
using ProxyMessage = BelnoRio.Messaging.Proxy.ProxyMessage;
using ProxyProducerCreateRequest = BelnoRio.Messaging.Proxy.ProxyProducerCreateRequest;
using ProxyProducerCreateResponse = BelnoRio.Messaging.Proxy.ProxyProducerCreateResponse;
using ProxyProducerCloseRequest = BelnoRio.Messaging.Proxy.ProxyProducerCloseRequest;
using ProxyRemoveSubscriptionRequest = BelnoRio.Messaging.Proxy.ProxyRemoveSubscriptionRequest;
using ProxySessionCloseRequest = BelnoRio.Messaging.Proxy.ProxySessionCloseRequest;
using ProxySessionAcknowledgeRequest = BelnoRio.Messaging.Proxy.ProxySessionAcknowledgeRequest;
using ProxySessionRecoverRequest = BelnoRio.Messaging.Proxy.ProxySessionRecoverRequest;
using ProxySessionRecoverResponse = BelnoRio.Messaging.Proxy.ProxySessionRecoverResponse;
using ProxySessionCreateResponse = BelnoRio.Messaging.Proxy.ProxySessionCreateResponse;
using ProxySessionWindowTurnRequest = BelnoRio.Messaging.Proxy.ProxySessionWindowTurnRequest;

namespace BelnoRio.Messaging.Physical
{
	/// <summary>
	/// One object is both the ISession the application uses and the service the transport calls.
	/// The constructor registers it under serviceId and Close unregisters it.
	/// </summary>
	internal sealed class SessionPhysical : PhysicalBase, ISession, IServiceOneWay, IServiceTwoWay, IService
	{
		/// <summary>
		/// Error texts passed to GetResponse, one per two-way operation, so a failed reply names
		/// the operation that failed.
		/// </summary>
		private static String ACK_ERROR = "Error acknowledging a session";
		private static String RECOVER_ERROR = "Error recovering a session";
		private static String PRODUCER_CREATE_ERROR = "Error creating a producer";
		private static String CONSUMER_CREATE_ERROR = "Error creating a consumer";
		private static String QUEUE_CREATE_ERROR = "Error creating a Queue";
		private static String TOPIC_CREATE_ERROR = "Error creating a Topic";
		private static String UNSUBSCRIBE_ERROR = "Error removing a durable subscription";
		private static String CLOSE_ERROR = "Error closing a session";

		// Member Variables
		private readonly Constants.SessionMode sessionMode;
		/// <summary>
		/// True when either the constructor flag or SESSION_TRANSACTED mode asks for a transaction;
		/// the constructor keeps this field and sessionMode consistent.
		/// </summary>
		private readonly bool transacted;
		/// <summary>
		/// Taken from the session-create reply and passed on, together with redeliveryDelay, in
		/// every consumer-create request this session sends.
		/// </summary>
		private readonly int maximumMessages;
		private readonly long redeliveryDelay;
		private readonly long serviceId;
		/// <summary>
		/// Copied from the connection. When true, an explicit acknowledgement covers everything
		/// received so far rather than only the message passed in.
		/// </summary>
		private readonly bool acknowledgePolicyAll;

		// The following variables are part of object state so they should be
		// accessed only while holding the state lock (use relevant properties).
		private int pipelineGeneration;
		/// <summary>
		/// Sequence number of the latest message delivered to this session, pushed or synchronous.
		/// Commit, Rollback, Recover, Close and window turns all send this value.
		/// </summary>
		private long lastSequenceNumber;
		/// <summary>
		/// Last sequence number confirmed by an acknowledge reply. When it equals
		/// lastSequenceNumber, PushOne sends no window turn.
		/// </summary>
		private long lastAckOrCommitSequenceNumber;
		/// <summary>
		/// The push handler paused because the session was not started. Only one is held, and
		/// scheduleResume clears it and resumes it.
		/// </summary>
		private IReceivedOneWay needResume;
		/// <summary>
		/// Maps a remote consumer id to the consumer that has a message listener. PushOne drops
		/// pushed messages whose id has no entry here.
		/// </summary>
		private IDictionary<long, MessageConsumerPhysical> consumerListeners = new Dictionary<long, MessageConsumerPhysical>();

		/// <summary>
		/// Starts from the sequence number and pipeline generation in the create reply, so later
		/// acknowledgements and PushOne's generation check begin from the server's values.
		/// </summary>
		internal SessionPhysical(ConnectionPhysical physicalConnection, ProxySessionCreateResponse response, Constants.SessionMode acknowledgeMode, bool transacted, long serviceId)
			: base(physicalConnection.transport, physicalConnection, response.RemoteSessionId)
		{
			maximumMessages = response.MaximumMessages;
			redeliveryDelay = response.RedeliveryDelay;
			sessionMode = acknowledgeMode;
			this.transacted = transacted;
			lastSequenceNumber = response.SequenceNumber;
			pipelineGeneration = response.PipelineGeneration;
			acknowledgePolicyAll = physicalConnection.IsAcknowledgePolicyAll;
			this.serviceId = serviceId;

			// Either signal makes the session transacted. For example, mode SESSION_TRANSACTED
			// with transacted false gives transacted true, and transacted true with
			// AUTO_ACKNOWLEDGE gives mode SESSION_TRANSACTED.
			if (acknowledgeMode.Equals(Constants.SessionMode.SESSION_TRANSACTED))
			{
				this.transacted = true;
			}
			if (transacted)
			{
				sessionMode = Constants.SessionMode.SESSION_TRANSACTED;
			}

			// Registration comes after every field is assigned, so the object is fully set up by
			// the time the transport can reach it.
			this.transport.RegisterService(serviceId, this);
		}

		/// <summary>
		/// When the logical session is in Start, marks this thread as the message-processing thread
		/// and returns the state lock as the scope the caller must release. Otherwise it parks the
		/// handler in needResume, pauses it and returns null, which makes Invoke stop draining. On
		/// both paths the DataTransfer exclusive hold taken here is released with false in the
		/// inner finally; in the started case the caller later calls releaseExclusiveThread(true)
		/// on the returned lock.
		/// </summary>
		private Exclusive checkStoppedSetProcessMessageThread(IReceivedOneWay handler)
		{
			LogicalBase logical = getLogical();
			logical.StateLock.becomeExclusiveThread(
				LogicalBase.StateLevel.DataTransfer, Exclusive.ReturnMode.None, logical);
			IReceivedOneWay pausedHandler = null;
			lock (logical.StateLock)
			{
				try
				{
					try
					{
						if (logical.State == LogicalBase.StateLevel.Start)
						{
							logical.StateLock.setProcessMessageThread();
							return logical.StateLock;
						}
						else
						{
							// If a different handler is already parked, the conflict is written to
							// standard error and that handler is then replaced.
							if (needResume != null && needResume != handler)
							{
								System.Console.Error.WriteLine(new MessageException(
									"async stop already full"));
							}
							pausedHandler = needResume = handler;
							return null;
						}
					}
					finally
					{
						logical.StateLock.releaseExclusiveThread(false);
					}
				}
				finally
				{
					// Pause runs after the exclusive hold has been released but while the
					// state-lock monitor is still held.
					if (pausedHandler != null)
					{
						pausedHandler.Pause();
					}
				}
			}
		}

		/// <summary>
		/// Takes the parked handler and clears needResume under the state lock before calling
		/// Resume, so a second call finds nothing to resume. It does nothing when no handler is
		/// parked.
		/// </summary>
		internal override void scheduleResume()
		{
			lock (logical.StateLock)
			{
				if (this.needResume == null)
				{
					return;
				}
				IReceivedOneWay handler = this.needResume;
				this.needResume = null;
				handler.Resume();
			}
		}

		internal override LogicalBase createLogical(LogicalBase logicalParent)
		{
			return new Session(logicalParent, this);
		}

		public Session LogicalSession
		{
			get { return (Session)getLogical(); }
		}

		/// <summary>
		/// Keyed by the consumer's remote service id; a second consumer with the same id replaces
		/// the first.
		/// </summary>
		internal void PutListener(MessageConsumerPhysical mcp)
		{
			lock (StateLock)
			{
				consumerListeners[mcp.RemoteServiceId] = mcp;
			}
		}

		internal void RemoveListener(MessageConsumerPhysical mcp)
		{
			lock (StateLock)
			{
				consumerListeners.Remove(mcp.RemoteServiceId);
			}
		}

		internal bool HasListener(long remoteConsumerId)
		{
			lock (StateLock)
			{
				return consumerListeners.ContainsKey(remoteConsumerId);
			}
		}

		/// <summary>
		/// The dictionary indexer throws KeyNotFoundException for an unknown id, so callers check
		/// HasListener first, as PushOne does.
		/// </summary>
		internal MessageConsumerPhysical GetListener(long remoteConsumerId)
		{
			lock (StateLock)
			{
				return consumerListeners[remoteConsumerId];
			}
		}

		public int MaximumMessages
		{
			get { return maximumMessages; }
		}

		public long RedeliveryDelay
		{
			get { return redeliveryDelay; }
		}

		/// <summary>
		/// Each get and each set takes StateLock on its own, so a read followed by a write is not
		/// one atomic step.
		/// </summary>
		internal long LastSequenceNumber_StateLocked
		{
			get
			{
				lock (StateLock)
				{
					return lastSequenceNumber;
				}
			}
			set
			{
				lock (StateLock)
				{
					lastSequenceNumber = value;
				}
			}
		}

		internal long LastAckOrCommitSequenceNumber_StateLocked
		{
			get
			{
				lock (StateLock)
				{
					return lastAckOrCommitSequenceNumber;
				}
			}
			set
			{
				lock (StateLock)
				{
					lastAckOrCommitSequenceNumber = value;
				}
			}
		}

		internal int PipelineGeneration_StateLocked
		{
			get
			{
				lock (StateLock)
				{
					return pipelineGeneration;
				}
			}
			set
			{
				lock (StateLock)
				{
					pipelineGeneration = value;
				}
			}
		}

		/// <summary>
		/// Sends a blocking acknowledge that carries the sequence number and the transacted flag;
		/// Commit also goes through here. The last-acknowledged number is recorded only after
		/// GetResponse returns.
		/// </summary>
		private void ProxyAcknowledge(long sequenceNumber)
		{
			// Send the acknowledgment request
			ProxySessionAcknowledgeRequest request = new ProxySessionAcknowledgeRequest(sequenceNumber, transacted);
			ISendHandlerTwoWay handler = this.transport.CreateTwoWay(RemoteServiceId, RemoteOrderId);
			handler.Send(request);
			ProxyVoidResponse response = (ProxyVoidResponse)GetResponse(ACK_ERROR, handler, true);

			// Remember the last sequence number we acknowledged
			this.LastAckOrCommitSequenceNumber_StateLocked = sequenceNumber;
		}

		/// <summary>
		/// Sends a recover request and adopts the pipeline generation from the reply. From then on
		/// PushOne drops pushed messages tagged with any other generation.
		/// </summary>
		private void ProxyRecover(long sequenceNumber)
		{
			ISendHandlerTwoWay handler = this.transport.CreateTwoWay(RemoteServiceId, RemoteOrderId);
			handler.Send(new ProxySessionRecoverRequest(sequenceNumber, transacted));
			ProxySessionRecoverResponse response = (ProxySessionRecoverResponse)GetResponse(RECOVER_ERROR, handler, true);
			this.PipelineGeneration_StateLocked = response.PipelineGeneration;
		}

		/// <summary>
		/// One-way send with no reply awaited. It reports the last sequence number received.
		/// </summary>
		private void ProxyWindowTurn()
		{
			ISendHandlerOneWay handler = this.transport.CreateOneWay(RemoteServiceId, RemoteOrderId);
			handler.Send(new ProxySessionWindowTurnRequest(LastSequenceNumber_StateLocked));
		}

		/// <summary>
		/// Records the sequence number of a message received synchronously. AUTO and DUPS_OK
		/// acknowledge it at once with a blocking request, CLIENT_ACKNOWLEDGE attaches the
		/// session's handler so the application can acknowledge later, and NO_ACKNOWLEDGE and
		/// transacted sessions send nothing.
		/// </summary>
		internal void PotentiallyAcknowledgeSyncMessage(Message messageReceived)
		{
			LastSequenceNumber_StateLocked = messageReceived.Proxy.SequenceNumber;
			switch (SessionMode)
			{
				case Constants.SessionMode.AUTO_ACKNOWLEDGE:
					ProxyAcknowledge(messageReceived.Proxy.SequenceNumber);
					break;
				case Constants.SessionMode.CLIENT_ACKNOWLEDGE:
					messageReceived.AcknowledgementHandler = this.LogicalSession.AcknowledgementHandler;
					break;
				case Constants.SessionMode.DUPS_OK_ACKNOWLEDGE:
					ProxyAcknowledge(messageReceived.Proxy.SequenceNumber);
					break;
				case Constants.SessionMode.NO_ACKNOWLEDGE:
				case Constants.SessionMode.SESSION_TRANSACTED:
					break;
			}
		}

		public void AcknowledgeMessage(Message messageReceived)
		{
			throw new Exception("signature is never called");
		}

		/// <summary>
		/// With acknowledgePolicyAll, the acknowledgement covers the last sequence number received.
		/// For example, if the last number is 12 and the message's is 9, it sends 12; without the
		/// policy it sends 9.
		/// </summary>
		internal void internalAcknowledgeMessage(Message messageReceived)
		{
			if (transacted)
			{
				throw new IllegalStateException("Current session is a transacted session");
			}
			long seqNum = acknowledgePolicyAll ? LastSequenceNumber_StateLocked : messageReceived.Proxy.SequenceNumber;
			ProxyAcknowledge(seqNum);
		}

		/// <summary>
		/// Drains a pushed batch one message per pass and reacquires the processing scope before
		/// each message, so a stop between messages parks the handler and leaves the messages not
		/// yet removed in the request. windowTurnAt is half the pipeline size plus one: pipeline 10
		/// gives 6, so in a batch of 8 a window turn is suggested at the 6th and the 8th message.
		/// </summary>
		void IServiceOneWay.Invoke(IReceivedOneWay handler)
		{
			ProxyPushMessageListRequest request = (ProxyPushMessageListRequest)handler.GetRequest();
			int count = 0;
			int messageListSize = request.Size;
			int windowTurnAt = (request.PipelineSize / 2) + 1;
			for (; ; )
			{
				Exclusive scope;
				try
				{
					scope = checkStoppedSetProcessMessageThread(handler);
				}
				catch (MessagingAlreadyClosedException)
				{
					return;
				}
				if (scope == null)
				{
					return;
				}
				try
				{
					ProxyPushMessageRequest singleRequest = request.RemoveFirst();
					if (singleRequest == null)
					{
						return;
					}
					++count;
					PushOne(singleRequest, (count == messageListSize || count == windowTurnAt));
				}
				finally
				{
					// Released with true after every message, including when PushOne throws.
					scope.releaseExclusiveThread(true);
				}
			}
		}

		void IServiceTwoWay.Invoke(IReceivedTwoWay handler)
		{
		}

		void IService.OnPeerGone(TransportError te)
		{
		}

		void IService.OnShutdown()
		{
		}

		void IService.OnUnregister()
		{
		}

		/// <summary>
		/// Delivers a message only when a listener exists for its consumer and its pipeline
		/// generation matches the session's. Other messages are dropped but still advance
		/// LastSequenceNumber. A delivered message that was auto-acknowledged returns early; every
		/// other path may send a window turn.
		/// </summary>
		private void PushOne(ProxyPushMessageRequest request, bool suggestWindowTurn)
		{
			LastSequenceNumber_StateLocked = request.Message.SequenceNumber;

			ProxyMessage message = request.Message;
			if (HasListener(request.RemoteConsumerId) &&
				this.PipelineGeneration_StateLocked == message.PipelineGeneration)
			{
				Message consumedMessage = Message.CreateMessage(message);
				if (SessionMode.Equals(Constants.SessionMode.CLIENT_ACKNOWLEDGE))
				{
					consumedMessage.AcknowledgementHandler = this.LogicalSession.AcknowledgementHandler;
				}

				bool listenerFailed = false;
				try
				{
					GetListener(request.RemoteConsumerId).InvokeMessageListener(consumedMessage);
				}
				catch (Exception e)
				{
					// Try to do the right thing, according to JMS
					HandleListenerException(e);
					// A failed listener skips the automatic acknowledge. In AUTO and DUPS_OK
					// modes, HandleListenerException has already requested a recover.
					listenerFailed = true;
				}
				// Action of the application listener succeeded,
				// JMS specifies that message is acknowledged (if required)
				if (!listenerFailed && this.HandleAutoAckOrDupsOk(message.SequenceNumber, false))
				{
					return;
				}
			}
			try
			{
				// Equal numbers mean everything received has been acknowledged, so no window turn
				// is sent. A failed window turn is logged rather than thrown, so the batch keeps
				// draining.
				if (this.LastAckOrCommitSequenceNumber_StateLocked != this.LastSequenceNumber_StateLocked)
				{
					if (suggestWindowTurn)
					{
						ProxyWindowTurn();
					}
				}
			}
			catch (Exception e)
			{
				if (Logger.IsLoggable(Logger.Category.PhysicalMsg, Logger.Level.Error))
				{
					Logger.LogError("Unexpected exception: " + e);
				}
			}
		}

		/// <summary>
		/// In AUTO and DUPS_OK modes, requests a recover and logs, but does not rethrow, any
		/// failure of that request. In every mode the listener's exception is then reported to the
		/// connection.
		/// </summary>
		private void HandleListenerException(Exception listenException)
		{
			if (SessionMode.Equals(Constants.SessionMode.AUTO_ACKNOWLEDGE) ||
				SessionMode.Equals(Constants.SessionMode.DUPS_OK_ACKNOWLEDGE))
			{
				try
				{
					Recover();
				}
				catch (Exception exception)
				{
					// any exception whilst redelivering will need a log entry but we carry on
					if (Logger.IsLoggable(Logger.Category.PhysicalMsg, Logger.Level.Error))
					{
						Logger.LogError("App internal message listener exception: " + exception);
					}
				}
			}

			// any exception caught in here will be thrown by the dispatcher if
			// it receives more messages.  Unfortunately it will result in the loss
			// of the last message in the batch of messages.  So we post our exception
			// message to the queue, and let the learned people decide what they will do
			OnException("Application exception detected in message event handler.", listenException);
		}

		/// <summary>Returns true iff session is one that has acknowledged the message.
		/// If switch is AUTO_ACKNOWLEDGE or DUPS_OK_ACKNOWLEDGE, then acknowledge the message.
		/// Optionally log or throw exceptions encountered while acknowledging.</summary>
		private bool HandleAutoAckOrDupsOk(long sequenceNumber, bool canthrow)
		{
			if (!sessionMode.Equals(Constants.SessionMode.AUTO_ACKNOWLEDGE) &&
				!sessionMode.Equals(Constants.SessionMode.DUPS_OK_ACKNOWLEDGE))
			{
				// Session didn't acknowledge
				return false;
			}
			try
			{
				this.ProxyAcknowledge(sequenceNumber);
			}
			catch (Exception exception)
			{
				if (canthrow)
				{
					throw exception;
				}
				else
				{
					// report exception to the connection and continue
					this.OnException("Failed to automatically acknowledge message for consumer.", exception);
				}
				// Session didn't acknowledge
				return false;
			}
			// Session acknowledged
			return true;
		}

		/// <summary>
		/// Acknowledges up to the last received sequence number and lets failures propagate. It
		/// returns false without sending anything unless the mode is AUTO or DUPS_OK.
		/// </summary>
		internal bool handleAutoAckOrDupsOk()
		{
			return HandleAutoAckOrDupsOk(this.LastSequenceNumber_StateLocked, true);
		}

		/// <summary>
		/// Wraps the exception in a MessageException and passes it to the parent connection's
		/// OnException with a null sender.
		/// </summary>
		private void OnException(String text, Exception e)
		{
			ConnectionPhysical connPhysical = (ConnectionPhysical)this.PhysicalParent;
			MessageException me = new MessageException(text, e);
			connPhysical.OnException(null, new ExceptionEventArgs(me));
		}

		public IBytesMessage CreateBytesMessage()
		{
			return new BytesMessage();
		}

		public IMapMessage CreateMapMessage()
		{
			return new MapMessage();
		}

		public IMessage CreateMessage()
		{
			return new HeaderMessage();
		}

		public IObjectMessage CreateObjectMessage()
		{
			return new ObjectMessage();
		}

		public IObjectMessage CreateObjectMessage(Object serializableObject)
		{
			return new ObjectMessage(serializableObject);
		}

		public IStreamMessage CreateStreamMessage()
		{
			return new StreamMessage();
		}

		public ITextMessage CreateTextMessage()
		{
			return new TextMessage();
		}

		public ITextMessage CreateTextMessage(String text)
		{
			return new TextMessage(text);
		}

		public bool Transacted
		{
			get { return transacted; }
		}

		public Constants.SessionMode SessionMode
		{
			get { return sessionMode; }
		}

		/// <summary>
		/// A commit is an acknowledge of the last received sequence number sent with transacted
		/// true; there is no separate commit request.
		/// </summary>
		public void Commit()
		{
			if (!transacted)
			{
				throw new IllegalStateException("Current session is not a transacted session");
			}

			ProxyAcknowledge(LastSequenceNumber_StateLocked);
		}

		/// <summary>
		/// Uses the same recover request as Recover, sent with transacted true, and adopts the
		/// generation the server returns.
		/// </summary>
		public void Rollback()
		{
			if (!transacted)
			{
				throw new IllegalStateException("Session is not transacted");
			}

			ProxyRecover(LastSequenceNumber_StateLocked);
		}

		public void Recover()
		{
			if (transacted)
			{
				throw new IllegalStateException("Session is transacted");
			}

			// NO_ACKNOWLEDGE sessions return here without contacting the server.
			if (SessionMode.Equals(Constants.SessionMode.NO_ACKNOWLEDGE))
			{
				return;
			}

			ProxyRecover(LastSequenceNumber_StateLocked);
		}

		/// <summary>
		/// Unregisters the service before sending the close request with the last received sequence
		/// number, then blocks for the reply. Unlike the acknowledge and recover requests, this
		/// two-way handler is created without RemoteOrderId.
		/// </summary>
		public void Close()
		{
			// Unregister our service
			transport.UnregisterService(serviceId);

			// Send a close request
			ISendHandlerTwoWay handler = this.transport.CreateTwoWay(RemoteServiceId);
			handler.Send(new ProxySessionCloseRequest(LastSequenceNumber_StateLocked));
			ProxyVoidResponse response = (ProxyVoidResponse)GetResponse(CLOSE_ERROR, handler, true);
		}

		public IMessageProducer CreateProducer(IDestination destination)
		{
			ISendHandlerTwoWay handler = this.transport.CreateTwoWay(RemoteServiceId);
			handler.Send(new ProxyProducerCreateRequest(destination));
			ProxyProducerCreateResponse response = (ProxyProducerCreateResponse)GetResponse(PRODUCER_CREATE_ERROR, handler, true);
			MessageProducerPhysical producer = new MessageProducerPhysical(this, response, (Destination)destination);
			if (Logger.IsLoggable(Logger.Category.PhysicalMsg, Logger.Level.Verbose))
			{
				Logger.Log("Producer created");
			}
			return producer;
		}

		/// <summary>
		/// Passes a null selector and noLocal false to the three-argument overload.
		/// </summary>
		public IMessageConsumer CreateConsumer(IDestination destination)
		{
			return CreateConsumer(destination, null, false);
		}

		public IMessageConsumer CreateConsumer(IDestination destination, String messageSelector)
		{
			return CreateSubscriber((Destination)destination, null, messageSelector, false);
		}

		public IMessageConsumer CreateConsumer(IDestination destination, String messageSelector, bool noLocal)
		{
			return CreateSubscriber((Destination)destination, null, messageSelector, noLocal);
		}

		public IMessageConsumer CreateDurableSubscriber(ITopic topic, String subscriptionName)
		{
			return CreateSubscriber((Destination)topic, subscriptionName, null, false);
		}

		public IMessageConsumer CreateDurableSubscriber(ITopic topic, String subscriptionName, String messageSelector, bool noLocal)
		{
			return CreateSubscriber((Destination)topic, subscriptionName, messageSelector, noLocal);
		}

		/// <summary>
		/// Shared path for every consumer overload: the durable overloads pass a subscription name
		/// and the others pass null. The request carries the connection's client id and this
		/// session's MaximumMessages and RedeliveryDelay. An IDestination that is not a Destination
		/// fails the cast at the call site.
		/// </summary>
		private IMessageConsumer CreateSubscriber(Destination destination, String subscriptionName, String messageSelector, bool noLocal)
		{
			ISendHandlerTwoWay handler = this.transport.CreateTwoWay(RemoteServiceId);
			ConnectionPhysical connPhysical = (ConnectionPhysical)this.PhysicalParent;
			ProxyConsumerCreateRequest request = new ProxyConsumerCreateRequest(connPhysical.ClientID,
				subscriptionName, destination.ProxyDestination, messageSelector, noLocal,
				this.MaximumMessages, this.RedeliveryDelay);
			if (Logger.IsLoggable(Logger.Category.PhysicalMsg, Logger.Level.Verbose))
			{
				Logger.Log("Consumer creation request sent to proxy");
			}
			handler.Send(request);
			ProxyConsumerCreateResponse response = (ProxyConsumerCreateResponse)GetResponse(CONSUMER_CREATE_ERROR, handler, true);
			MessageConsumerPhysical consumer = new MessageConsumerPhysical(this, response, destination, messageSelector);
			if (Logger.IsLoggable(Logger.Category.PhysicalMsg, Logger.Level.Verbose))
			{
				Logger.Log("Consumer created");
			}
			return consumer;
		}

		public IQueue CreateQueue(String queueName)
		{
			ISendHandlerTwoWay handler = this.transport.CreateTwoWay(RemoteServiceId);
			// Sends temporary false, so the request marshals only the name and the type.
			handler.Send(new ProxyDestinationCreateRequest(queueName, ProxyDestinationCreateRequest.TYPE_QUEUE, false));
			ProxyDestinationCreateResponse response = (ProxyDestinationCreateResponse)GetResponse(QUEUE_CREATE_ERROR, handler, true);
			return new Queue(response.Destination);
		}

		public ITopic CreateTopic(String topicName)
		{
			ISendHandlerTwoWay handler = this.transport.CreateTwoWay(RemoteServiceId);
			handler.Send(new ProxyDestinationCreateRequest(topicName, ProxyDestinationCreateRequest.TYPE_TOPIC, false));
			ProxyDestinationCreateResponse response = (ProxyDestinationCreateResponse)GetResponse(TOPIC_CREATE_ERROR, handler, true);
			return new Topic(response.Destination);
		}

		public void Unsubscribe(String name)
		{
			ISendHandlerTwoWay handler = this.transport.CreateTwoWay(RemoteServiceId);
			handler.Send(new ProxyRemoveSubscriptionRequest(name));
			ProxyVoidResponse response = (ProxyVoidResponse)GetResponse(UNSUBSCRIBE_ERROR, handler, true);
		}

		/// <summary>
		/// The logical parent of the logical session, cast to IConnection.
		/// </summary>
		public IConnection Connection
		{
			get
			{
				return (IConnection)this.getLogical().getParent();
			}
		}
	}
}
