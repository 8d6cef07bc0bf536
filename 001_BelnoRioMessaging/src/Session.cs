/*
 * Session is the logical side of a messaging session: it implements ISession by forwarding each
 * call to the SessionPhysical that LogicalBase holds for it. Message factories, queue and topic
 * lookup and the mode properties read the physical directly without locking. Commit, Rollback,
 * Recover, Unsubscribe and message acknowledgement first make the calling thread exclusive at the
 * DataTransfer level, and producer and consumer creation does so at the Create level. Each of
 * these releases that ownership in a finally block. Close instead goes through the base class's
 * changeState, which calls back into changeStateWork.
 */
namespace BelnoRio.Messaging
{
   using System;
   using System.Collections.Generic;
   using BelnoRio.Messaging.Physical;
   using BelnoRio.Messaging.Util;

   /// <summary>
   ///	<code>Session</code>
   ///	See IBM's JMS API for the definitive
   ///	documentation of this class.
   ///
   ///	References:
   ///	www.ibm.com/software/ts/mqseries
   ///	</summary>
   internal sealed class Session : LogicalBase, ISession
   {
      /// <summary>
      /// Bound to AcknowledgeMessage in the constructor and handed out through the
      /// AcknowledgementHandler property, so invoking it runs this session's checks and locking.
      /// </summary>
      internal AcknowledgementHandler acknowledgementHandler;

      /// <summary>
      /// Each session gets its own new Exclusive instance and its own empty map keyed by long, so
      /// neither object is the parent's.
      /// </summary>
      internal Session( LogicalBase parent, SessionPhysical physical )
         :
            base( parent, physical, new Exclusive(  ),
            new Dictionary<long, LogicalBase>(  ) )
      {
         this.acknowledgementHandler =
            new AcknowledgementHandler( AcknowledgeMessage );

      }


      /// <summary>
      /// Reads the physical session without taking exclusive ownership; here it is used only by the
      /// message factories, queue and topic creation, and the Transacted and SessionMode
      /// properties.
      /// </summary>
      private SessionPhysical UnlockedPhysical
      {
         get
         {
            return ( SessionPhysical ) getPhysical(  );

         }
      }


      /// <summary>
      /// Makes the current thread exclusive at the given state level and returns the physical
      /// session because of ReturnMode.GetPhysical. Every caller in this class pairs it with
      /// StateLock.releaseExclusiveThread in a finally block.
      /// </summary>
      private SessionPhysical ExclusivePhysical( StateLevel stateLevel )
      {
         return ( SessionPhysical ) StateLock.becomeExclusiveThread( stateLevel, Exclusive.ReturnMode.GetPhysical, this );
      }

      internal AcknowledgementHandler AcknowledgementHandler
      {
         get
         {
            return this.acknowledgementHandler;
         }
      }



      /// <summary>
      /// Both checks run before any lock is taken, so a transacted session or a message without
      /// acknowledge data fails without touching the physical session.
      /// </summary>
      internal void AcknowledgeMessage( Message messageReceived )
      {
         if ( Transacted )
         {
            throw new MessageException( "transacted sessions must call ISession.Commit(), not IMessage.Acknowledge()" );
         }
         // A sequence number of -1 is the marker this code treats as "no acknowledge information".
         if ( messageReceived.Proxy.SequenceNumber == -1 )
         {
            throw new MessageException( "message has no acknowledge information" );
         }

         // The exclusive hold is released in the finally block even if the physical acknowledge
         // throws, so the thread never stays exclusive after a failure.
         SessionPhysical physSession = ExclusivePhysical( StateLevel.DataTransfer );
         try
         {
            physSession.internalAcknowledgeMessage( messageReceived );
         }
         finally
         {
            StateLock.releaseExclusiveThread(  );
         }
      }

      #region Methods Exposed in ISession

      public IBytesMessage CreateBytesMessage(  )
      {
         return UnlockedPhysical.CreateBytesMessage(  );
      }

      public IMapMessage CreateMapMessage(  )
      {
         return UnlockedPhysical.CreateMapMessage(  );
      }

      public IMessage CreateMessage(  )
      {
         return UnlockedPhysical.CreateMessage(  );
      }

      public IObjectMessage CreateObjectMessage(  )
      {
         return UnlockedPhysical.CreateObjectMessage(  );

      }

      public IObjectMessage CreateObjectMessage( Object serializableObject )
      {
         return UnlockedPhysical.CreateObjectMessage( serializableObject );
      }

      public IStreamMessage CreateStreamMessage(  )
      {
         return UnlockedPhysical.CreateStreamMessage(  );
      }

      public ITextMessage CreateTextMessage(  )
      {
         return UnlockedPhysical.CreateTextMessage(  );
      }

      public ITextMessage CreateTextMessage( string text )
      {
         return UnlockedPhysical.CreateTextMessage( text );
      }

      public bool Transacted
      {
         get
         {
            return UnlockedPhysical.Transacted;
         }
      }

      public Constants.SessionMode SessionMode             // identifies whether acks will actually be performed
      {
         get
         {
            return UnlockedPhysical.SessionMode;
         }
      }

      /// <summary>
      /// Commits on the physical session while holding exclusive DataTransfer ownership; a failing
      /// commit still releases that ownership.
      /// </summary>
      public void Commit(  )
      {
         SessionPhysical physSession = ExclusivePhysical( StateLevel.DataTransfer );
         try
         {
            physSession.Commit(  );
         }
         finally
         {
            StateLock.releaseExclusiveThread(  );
         }

      }

      /// <summary>
      /// Same locking pattern as Commit, with the physical session's Rollback in its place.
      /// </summary>
      public void Rollback(  )
      {
         SessionPhysical physSession = ExclusivePhysical( StateLevel.DataTransfer );
         try
         {
            physSession.Rollback(  );
         }
         finally
         {
            StateLock.releaseExclusiveThread(  );
         }

      }


      /// <summary>
      /// Called through changeState, which Close uses. Only Close and Start do work here; any other
      /// level passes through the switch unchanged.
      /// </summary>
      internal override void changeStateWork( StateLevel statelevel )
      {
         SessionPhysical physSession = ( SessionPhysical ) getPhysical();
         switch ( statelevel )
         {
            case StateLevel.Close:
               // The nested try/finally blocks order the close: pending acknowledgement first,
               // then the physical Close, then scheduleResume. A throw at any step still lets the
               // later steps run.
               try
               {
                  // Acknowledgement for auto or dups-ok mode is handled only when the
                  // message-processing thread is the one closing; any other closing thread skips
                  // it.
                  if ( StateLock.isProcessMessageThread() )
                  {
                     physSession.handleAutoAckOrDupsOk();
                  }
               }
               finally
               {
                  try
                  {
                     physSession.Close();
                  }
                  finally
                  {
                     physSession.scheduleResume();
                  }
               }
               break;

            // Starting only schedules a resume on the physical session.
            case StateLevel.Start:
               physSession.scheduleResume();
               break;

         }
      }

      /// <summary>
      /// Close takes the state-change path rather than ExclusivePhysical, so the Close branch of
      /// changeStateWork does the work.
      /// </summary>
      public void Close(  )
      {
         changeState( StateLevel.Close );
      }

      /// <summary>
      /// Recovery runs under exclusive DataTransfer ownership, the same as Commit and Rollback.
      /// </summary>
      public void Recover(  )
      {
         SessionPhysical physSession = ExclusivePhysical( StateLevel.DataTransfer );
         try
         {
            physSession.Recover(  );
         }
         finally
         {
            StateLock.releaseExclusiveThread(  );

         }
      }

      /// <summary>
      /// The exclusive physical is used through the ISession interface. The physical producer it
      /// returns is unwrapped to its logical producer, so callers get the logical object.
      /// </summary>
      public IMessageProducer CreateProducer( IDestination destination )
      {
         ISession exclSession = ( ISession ) ExclusivePhysical( StateLevel.Create );
         try
         {
            MessageProducerPhysical producerPhysical = ( MessageProducerPhysical ) exclSession.CreateProducer( destination );
            return producerPhysical.LogicalMessageProducer;
         }
         finally
         {
            StateLock.releaseExclusiveThread(  );
         }
      }


      /// <summary>
      /// Consumer creation holds Create-level ownership. The logical consumer is taken from the
      /// physical one, through getLogical here and through LogicalMessageConsumer in the selector
      /// overload.
      /// </summary>
      public IMessageConsumer CreateConsumer( IDestination destination )
      {
         ISession exclSession = ( ISession ) ExclusivePhysical( StateLevel.Create );
         try
         {
            MessageConsumerPhysical consumerPhysical = ( MessageConsumerPhysical ) exclSession.CreateConsumer( destination );
            return ( IMessageConsumer ) consumerPhysical.getLogical();
         }
         finally
         {
            StateLock.releaseExclusiveThread(  );
         }
      }


      public IMessageConsumer CreateConsumer( IDestination destination, string messageSelector )
      {
         ISession exclSession = ( ISession ) ExclusivePhysical( StateLevel.Create );
         try
         {
            MessageConsumerPhysical consumerPhysical = ( MessageConsumerPhysical ) exclSession.CreateConsumer( destination,
               messageSelector );

            return consumerPhysical.LogicalMessageConsumer;
         }
         finally
         {
            StateLock.releaseExclusiveThread(  );
         }
      }


      public IMessageConsumer CreateConsumer( IDestination destination, string messageSelector, bool noLocal )
      {
         ISession exclSession = ( ISession ) ExclusivePhysical( StateLevel.Create );
         try
         {
            MessageConsumerPhysical consumerPhysical = ( MessageConsumerPhysical )
            exclSession.CreateConsumer( destination, messageSelector, noLocal );
            return ( IMessageConsumer ) consumerPhysical.getLogical();
         }
         finally
         {
            StateLock.releaseExclusiveThread(  );

         }
      }


      /// <summary>
      /// Durable subscriptions follow the same Create-level pattern and return the logical consumer
      /// of the physical subscriber.
      /// </summary>
      public IMessageConsumer CreateDurableSubscriber( ITopic topic, string subscriptionName )
      {
         ISession exclSession = ( ISession ) ExclusivePhysical( StateLevel.Create );
         try
         {
            MessageConsumerPhysical consumerPhysical = ( MessageConsumerPhysical )
            exclSession.CreateDurableSubscriber( topic, subscriptionName );
            return consumerPhysical.LogicalMessageConsumer;
         }
         finally
         {
            StateLock.releaseExclusiveThread(  );
         }
      }


      public IMessageConsumer CreateDurableSubscriber( ITopic topic, string subscriptionName, string messageSelector,
         bool noLocal )
      {
         ISession exclSession = ( ISession ) ExclusivePhysical( StateLevel.Create );
         try
         {
            MessageConsumerPhysical consumerPhysical = ( MessageConsumerPhysical )
            exclSession.CreateDurableSubscriber( topic, subscriptionName, messageSelector, noLocal );
            return consumerPhysical.LogicalMessageConsumer;
         }
         finally
         {
            StateLock.releaseExclusiveThread(  );
         }
      }


      /// <summary>
      /// Queue and topic creation go straight to the physical session without any exclusive hold.
      /// </summary>
      public IQueue CreateQueue( string queueName )
      {
         return UnlockedPhysical.CreateQueue( queueName );
      }

      public ITopic CreateTopic( string topicName )
      {
         return UnlockedPhysical.CreateTopic( topicName );
      }


      /// <summary>
      /// Removes the named subscription while holding DataTransfer-level ownership, which is
      /// released in the finally block.
      /// </summary>
      public void Unsubscribe( string name )
      {
         SessionPhysical physSession = ExclusivePhysical( StateLevel.DataTransfer );
         try
         {
            physSession.Unsubscribe( name );
         }
         finally
         {
            StateLock.releaseExclusiveThread(  );
         }
      }

      #endregion Methods Exposed In ISession

      #region Properties Exposed In ISession


      /// <summary>
      /// Returns the parent passed to the constructor; the cast throws InvalidCastException if that
      /// parent does not implement IConnection.
      /// </summary>
      public IConnection Connection
      {
         get
         {
            return ( IConnection ) getParent();
         }
      }

      #endregion Properties Exposed In ISession



   }
}
