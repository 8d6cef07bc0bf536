/*
 * MessageProducer wraps a physical producer, shares its parent's lock and has no children map.
 * Property reads and writes fetch the physical through getPhysical, which takes the lock only to
 * read the field and checks no state. Send fetches it through getPhysicalOrThrowClosed, so sending
 * fails once the producer is Closed or Disconnected. Close goes through changeState, which closes
 * the physical producer and removes this object from its parent's children.
 */
using BelnoRio.Messaging.Physical;
using BelnoRio.Messaging.Proxy;
using BelnoRio.Messaging.Transport;
using BelnoRio.Messaging.Util;

namespace BelnoRio.Messaging
{
  internal sealed class MessageProducer : LogicalBase, IMessageProducer
  {
    /// <summary>
    /// A null children map means nothing can be added below a producer.
    /// </summary>
    internal MessageProducer(LogicalBase parent,
      MessageProducerPhysical physical) :
      base(parent, physical, parent.StateLock, null)
    {
    }

    /// <summary>
    /// No state check here, so these properties reach the physical even after Close or Disconnect.
    /// </summary>
    private MessageProducerPhysical UnlockedPhysical
    {
      get { return (MessageProducerPhysical) getPhysical(); }
    }

    private MessageProducerPhysical messageProducerPhysical()
    {
      // Throws MessagingAlreadyClosedException when rawState is Close or Disconnect. On
      // Disconnect, the exception carries the root context's recorded cause if one exists.
      return (MessageProducerPhysical) getPhysicalOrThrowClosed();
    }

    public IDestination Destination
    {
      get { return UnlockedPhysical.Destination; }
    }

    public Constants.DeliveryMode DeliveryMode
    {
      get { return UnlockedPhysical.DeliveryMode; }
      set { UnlockedPhysical.DeliveryMode = value; }
    }

    public int Priority
    {
      get { return UnlockedPhysical.Priority; }
      set { UnlockedPhysical.Priority = value; }
    }

    public long TimeToLive
    {
      get { return UnlockedPhysical.TimeToLive; }
      set { UnlockedPhysical.TimeToLive = value; }
    }

    public void Close()
    {
	changeState(StateLevel.Close);
    }

    //======== changeStateWork ========
    internal override void changeStateWork(StateLevel stateLevel)
    {
      // Only Close has physical work; other levels just update State through changeState.
      switch(stateLevel)
      {
	case StateLevel.Close :
	{
	  ((IMessageProducer) getPhysical()).Close();
	  break;
	}
      }
    }

    public void Send(IMessage message)
    {
      // The state lock is released once the physical is returned, so Send itself runs outside the
      // lock.
      messageProducerPhysical().Send(message);
    }
    public void Send(IMessage message,
      Constants.DeliveryMode deliveryMode, int priority, long timeToLive)
    {
      messageProducerPhysical().Send(message, deliveryMode, priority,
        timeToLive);
    }
    public void Send(IDestination destination, IMessage message)
    {
      messageProducerPhysical().Send(destination, message);
    }
    public void Send(IDestination destination, IMessage message,
      Constants.DeliveryMode deliveryMode, int priority, long timeToLive)
    {
      messageProducerPhysical().Send(destination, message, deliveryMode,
        priority, timeToLive);
    }

    // ===== Unit of Order ===
    public void SetUnitOfOrder()
    {
      // Like the properties, this skips the closed and disconnected checks.
      UnlockedPhysical.SetUnitOfOrder();
    }

    public string UnitOfOrder
    {
      get { return UnlockedPhysical.UnitOfOrder; }
      set { UnlockedPhysical.UnitOfOrder = value; }
    }
  }
}
