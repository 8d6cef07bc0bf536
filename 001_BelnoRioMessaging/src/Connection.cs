/*
 * Connection wraps a physical connection and routes each call in one of two ways. Session creation
 * takes the state lock exclusively at Create level, delegates to the physical connection and
 * unwraps the logical session it returns. Start, Stop and Close go through changeState, which
 * moves every child to the new state before calling changeStateWork here. Close then checks the
 * grandparent context and shuts the transport down once that context is closed and no factory
 * still has connections.
 */
using System;
using BelnoRio.Messaging.Physical;
using BelnoRio.Messaging.Proxy;
using BelnoRio.Messaging.Transport;
using BelnoRio.Messaging.Util;

namespace BelnoRio.Messaging
{
  internal sealed class Connection : LogicalBase, IConnection
  {
    private ConnectionPhysical PhysicalConnection
    {
      get { return (ConnectionPhysical) this.Physical; }
    }

    /// <summary>
    /// Returns the physical connection while the calling thread holds the exclusive lock for
    /// stateLevel, so every caller must call releaseExclusiveThread in a finally block.
    /// </summary>
    private ConnectionPhysical ExclusivePhysical(StateLevel stateLevel)
    {
      return (ConnectionPhysical) (StateLock.becomeExclusiveThread(stateLevel,
        Exclusive.ReturnMode.GetPhysical, this));
    }

    /// <summary>
    /// A connection gets its own Exclusive lock, not its parent's, plus a children map keyed by
    /// each child's RemoteServiceId; the base constructor registers this object in the parent's
    /// children.
    /// </summary>
    internal Connection(LogicalBase parent,
      PhysicalBase physical) :
      base(parent, physical, new Exclusive(),
      new System.Collections.Generic.Dictionary<long, LogicalBase>())
    {
    }

    public ISession CreateSession(Constants.SessionMode sessionMode)
    {
      IConnection physical = (IConnection) ExclusivePhysical(StateLevel.Create);
      try
      {
        SessionPhysical sessionPhysical =
	  (SessionPhysical) physical.CreateSession(sessionMode);
        // The physical session carries its logical wrapper, so the caller receives the logical
        // object.
        return sessionPhysical.LogicalSession;
      }
      finally
      {
	StateLock.releaseExclusiveThread();
      }
    }

    public string ClientID
    {
      // Reads and writes go straight to the physical connection without the exclusive lock.
      get { return PhysicalConnection.ClientID; }
      set { PhysicalConnection.ClientID = value; }
    }

    public IConnectionMetaData MetaData
    {
      get { return PhysicalConnection.MetaData; }
    }

    //===== event =========

    public event ExceptionEventHandler Exception
    {
      add { PhysicalConnection.Exception += value; }
      remove { PhysicalConnection.Exception -= value; }
    }

    public void Start()
    {
      changeState(StateLevel.Start);
    }
    public void Stop()
    {
      changeState(StateLevel.Stop);
    }

    public void Close()
    {
      // Mark all sessions down from this connection.
      changeState(StateLevel.Close);

      // Context is considered closed if context is in closed state and 
      // contains no Connection Factories.
      Context context = (Context) getParent().getParent();
      // The context is the factory's parent. Its lock is held while its state and children are
      // read, so they cannot change between the two checks.
      context.StateLock.becomeExclusiveThread(
	StateLevel.Close, Exclusive.ReturnMode.None, context);
      try
      {
        if (context.State.Equals(StateLevel.Close) &&
          context.NoActiveChildren)
        {
	  getPhysical().transport.Shutdown(null);
        }
      }
      finally
      {
	context.StateLock.releaseExclusiveThread();
      }
    }

    // ======= changeStateWork =========
    internal override void changeStateWork(StateLevel stateLevel)
    {
      // Called by changeState after the children have changed state; Create, DataTransfer and
      // other levels fall into default and do nothing.
      switch (stateLevel)
      {
	default :
	  return;

	case StateLevel.Stop :
	{
	  ((IConnection) getPhysical()).Stop();
	  break;
	}

	case StateLevel.Close :
	{
	  ((IConnection) getPhysical()).Close();
	  break;
	}
	case StateLevel.Start :
	{
	  ((IConnection) getPhysical()).Start();
	  break;
	}
      }
    }
  }
}
