using System;
using System.Threading;

using BelnoRio.Messaging.Util;

namespace BelnoRio.Messaging.Physical
{
  /// <summary>
  /// Logical consumer that shares its session's state lock, so session start, stop and close take
  /// effect on it directly.
  /// </summary>
  internal sealed class MessageConsumer : LogicalBase, IMessageConsumer
  {
    internal MessageConsumer(Session parent,
      MessageConsumerPhysical physical) :
      base(parent, physical, parent.StateLock, null)
    {
    }

    // This function increments the receive count 
    private MessageConsumerPhysical ExclusiveReceivePhysical()
    {
      // Takes the lock at DataTransfer, which is allowed in any state; the caller must release it
      // through ExclusiveDecrementReceive.
      return (MessageConsumerPhysical) StateLock.becomeExclusiveThread(
        StateLevel.DataTransfer,
	Exclusive.ReturnMode.GetPhysical, this);
    }

    // This function decrements the receive count 
    // The receive count is redundant
    // since we now exclusively pass off the thread to calls such as Receive
    private void ExclusiveDecrementReceive(bool clearProcessMessageThread)
    {
      StateLock.releaseExclusiveThread(clearProcessMessageThread);
    }

    //======== Logical Base Implementation ========
    internal override void changeStateWork(StateLevel statelevel)
    {
      switch(statelevel)
      {
	case StateLevel.Close :
	{
	  ((IMessageConsumer) getPhysical()).Close();
	  break;
	}
      }
    }

    //======== IMessageConsumer Implementation ========
#region IMessageConsumer implementation

    // The Message event is only allowed after start, so we need
    // to increment the data transfer state
    // (the Start state function also does an increment),

    // NOTE:  only one of Message or Receive can be used at a time
    //
    public event MessageEventHandler Message
    {
      add
      {
        // Handlers are attached only while this thread holds the DataTransfer lock.
        MessageConsumerPhysical physical = ExclusiveReceivePhysical ();
	try
	{
	  physical.Message += value;
	}
	finally
	{
          ExclusiveDecrementReceive (false);
	}
      }
      remove
      {
        MessageConsumerPhysical physical = ExclusiveReceivePhysical ();
	try
	{
	  physical.Message -= value;
	}
	finally
	{
          ExclusiveDecrementReceive (false);
	}
      }
    }

    public string MessageSelector
    {
      get { return ((MessageConsumerPhysical) this.Physical).MessageSelector; }
    }

    // The receive functions set the DataTransfer state to
    // allow processing while stopped
    
    public IMessage Receive() { return internalReceive(0); }
    public IMessage Receive(long timeout)
    {
      // Zero means wait forever and -1 is kept for ReceiveNoWait, so negative caller timeouts are
      // refused.
      if (timeout < 0)
      {
	throw new MessageException("illegal timeout argument " + timeout);
      }
      return internalReceive(timeout);
    }

    public IMessage ReceiveNoWait() { return internalReceive(NO_WAIT); }

    /// <summary>
    /// Negative so it cannot collide with a timeout the public Receive(long) accepts.
    /// </summary>
    private static readonly long NO_WAIT = -1;

    // This function is the common interface for all receive calls.
    // The trick is to be able to distinguish the wait period, timeout versus 
    // no timeout, and detect the transition phase when the session is stopped.
    //
    private IMessage internalReceive(long timeoutArg)
    {
      MessageConsumerPhysical physical;
      bool stopDetected = false;
      bool receiveDispatched = false;
      bool receiveIncremented = false;  // exclusiveReceive will trigger an increment
      // Absolute deadline so that time spent waiting for a restart counts toward the timeout; e.g.
      // 5000 ms with 2000 ms stopped leaves 3000 ms.
      DateTime endTime = DateTime.Now;
      if (timeoutArg > 0)
      {
	endTime = endTime.AddMilliseconds(timeoutArg);
      }
      try
      {
	while (true)
	{
          physical = (MessageConsumerPhysical)
            StateLock.becomeExclusiveThread(StateLevel.DataTransfer,
	      Exclusive.ReturnMode.GetPhysical, this);

	  // Marks that the lock is held so the finally releases it if anything below throws.
	  receiveIncremented = true;

          lock (StateLock)
          {
            // If the session has been stopped or is transitioning into a stopped state,
            // we need to block until gets restarted or closed or we get interrupted
            if (State == StateLevel.Stop)
	    {
		
              // ReceiveNoWait never blocks, so a stopped session yields null at once.
              if (timeoutArg == NO_WAIT)
	      {
                return null;
	      }
	      // The exclusive lock is dropped before waiting so Start or Close can run on another
	      // thread and pulse StateLock.
	      receiveIncremented = false;
              StateLock.releaseExclusiveThread (false);
	      if (timeoutArg == 0)
	      {
        	Monitor.Wait(StateLock);
	      }
	      else
	      {
		TimeSpan currentTime = endTime.Subtract(DateTime.Now);
	        int timeout = (int) currentTime.TotalMilliseconds;
	        // Deadline already passed while stopped: return null rather than wait zero or a
	        // negative time.
	        if (timeout < 1)
	        {
	          return null;
	        }
        	Monitor.Wait(StateLock, timeout);
	      }
	      // After waking the loop takes the lock again and re-checks the state, since the wake-up
	      // may come from close or from a timeout.
	      stopDetected = true;
	    }
	    else
	    {
	      // Only Start lets a receive go on; Close, Disconnect and other states throw.
	      if (State != StateLevel.Start)
	      {
	        throw new MessageException ("consumer is in wrong state " + State);
              }
              // This thread is registered as the one processing messages, so releasing the lock
              // here does not let a second receive run alongside.
              StateLock.setProcessMessageThread ();
	      receiveDispatched = true;
	      StateLock.releaseExclusiveThread (false);
              break;
	    }
	  }
        }

	// This thread is clear for serial execution
	// It may be in the session.

	if (timeoutArg == NO_WAIT)
	{
	  return physical.ReceiveNoWait();
	}
	if (timeoutArg == 0)
	{
	  return physical.Receive();
	}
	if (!stopDetected)
	{
	  return physical.Receive(timeoutArg);
	}
	// After a stop, only the time left until the deadline is given to the physical receive.
	TimeSpan remainingTime = endTime.Subtract(DateTime.Now);
	long remainingTimeout = (long) remainingTime.TotalMilliseconds;
	if (remainingTimeout < 1)
	{
	  return null;
	}
	return physical.Receive(remainingTimeout);
      }
      finally
      {
        // The lock is released with the process-message flag cleared only when the receive was
        // actually dispatched.
        if (receiveIncremented || receiveDispatched)
        {
	  StateLock.releaseExclusiveThread (receiveDispatched);
        }
      }
    }

    public void Close()
    {
      changeState(StateLevel.Close);
    }

    public ISession Session
    {
      get { return (Session) getParent(); }
    }
#endregion
  }
}
