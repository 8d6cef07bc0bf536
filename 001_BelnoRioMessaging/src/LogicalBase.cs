using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

using BelnoRio.Messaging.Util;

namespace BelnoRio.Messaging
{
  using System.Collections.Generic;

  // State transition points
  // The possible state transitions are as follows
  // The primitive StateLevel attributes states are given is
  // numerical order, which corresponds to the state transition order
  // ..., Create(S), Close(C), Stop(S), DataTransfer, Disconnect, ...
  // The meaning of these states are described in their definition.
  // Below transitions represents the explicit state transitions.
  // The final state (which is implied in the above transitional order
  // may or may not be the final transition, ditto the start state.
  // For example:
  // Create: CreateC, CreateS, CreateDT, CreateD,
  // Close: CreateC, CloseC, CloseDT, CloseD,
  // Stop: CreateS, CloseS, StopDT, StopD,
  // Disconnect: CreateD, CloseD, StopD, DtD
  //
  internal abstract class LogicalBase
  {
    // The enum sort order denotes the inclusion hierarchy 
    // for the purpose of state transition : from greatest inclusion to least
    internal enum StateLevel
    {
      /// <summary>
      /// The enum order is the inclusion order used in state transitions; changing it changes which
      /// transitions count as stronger.
      /// </summary>
      Disconnect, // Disconnect can only transition to create, which implies
                  // the socket has been reestablished.
      Stop, // Stop is only transitioned to create states.
      Close, // Close can only transition to create
      Start, // The start state only transitions to and from the stop state
      Create,// Create is the initial state. 
      DataTransfer, // Data transfer is allowed in any state above, including
                     // create.
      LargestIndex // used as a delimiter
    }

    internal readonly LogicalBase root;
    private readonly LogicalBase parent;

    /// <summary>
    /// Finds the root by walking parents, stopping at null or at a self-parent, then registers this
    /// object with its parent.
    /// </summary>
    internal LogicalBase(LogicalBase parent, Physical.PhysicalBase physical,
      Exclusive stateLock, IDictionary<long, LogicalBase> children)
    {
      this.physical = physical;
      this.parent = parent;
      this.stateLock = stateLock;
      this.children = children;

      LogicalBase theRoot = this;
      while ((theRoot != null) && (theRoot.parent != null) &&
        !Object.ReferenceEquals(theRoot.parent, theRoot))
      {
	theRoot = theRoot.parent;
      }
      this.root = theRoot;

      if (parent != null)
      {
        parent.addChild(this);
      }
    }

    private void addChild(LogicalBase child)
    {
      // Objects created with no child dictionary, such as producers and consumers, are not tracked
      // by their parent.
      if (children != null)
      {
        lock (StateLock)
        {
	  // The caller must hold the exclusive lock; a duplicate RemoteServiceId makes Add throw.
	  StateLock.throwNonExclusive();
          children.Add(child.physical.RemoteServiceId, child);
	  // A new child starts in its parent's current state.
	  child.rawState = rawState;
	}
      }
    }

    internal LogicalBase getParent()
    {
      return parent;
    }

    internal Physical.PhysicalBase getPhysical()
    {
      Physical.PhysicalBase result;
      lock (StateLock)
      {
        result = physical;
      }
      return result;
    }

    // MessageProducers need to throw exceptions if the connection was closed
    // while they were waiting for the connection to come back online
    // 
    internal Physical.PhysicalBase getPhysicalOrThrowClosed()
    {
      Physical.PhysicalBase result;
      lock (StateLock)
      {
	throwIfClosed();
	throwIfDisconnected();
        result = physical;
      }
      return result;
    }

    internal void changeState(StateLevel newStateLevel)
    {
      // Collects objects that still have active receives and exceptions thrown during the
      // transition, to be handled after all locks are released.
      Hashtable remainingWork = new Hashtable();
      try
      {
        changeStateWithoutWaitForNoReceives(newStateLevel, remainingWork);
      }
      finally
      {
        Exception result = null;
        System.Collections.IEnumerator el = remainingWork.GetEnumerator();
	while (el.MoveNext())
        {
	  object element = ((DictionaryEntry) el.Current).Value;
	  LogicalBase logical = element as LogicalBase;
	  if (logical != null)
	  {
	    // Waits for receives to drain outside the exclusive lock, so receivers can finish.
	    logical.StateLock.waitForNoReceives();
	  }
	  else if (element is Exception)
	  {
	    // The first exception is kept and thrown after every wait and the unlink from the parent
	    // are done.
	    if (result == null)
	      result = (Exception) element;
	  }
	  else
	  {
	    result = new Exception("unexpected type, " + element.GetType().FullName);
	  }
        }

	// A closed object is removed from its parent, so closed children do not count as active.
	if ((newStateLevel == StateLevel.Close) && (parent != null))
	{
	  parent.StateLock.becomeExclusiveThread(StateLevel.Close,
	    Exclusive.ReturnMode.None, this);

	  // And remove it from the children list
	  try
	  {
	    lock (parent.StateLock)
	    {
	      parent.children.Remove(physical.RemoteServiceId);
	    }
	  }
	  finally
	  {
	    parent.StateLock.releaseExclusiveThread();
	  }
        }

	if (result != null) throw result;
      }
    }

    private void changeStateWithoutWaitForNoReceives(StateLevel newStateLevel,
      Hashtable remainingWork)
    {
      ICollection childEnum =
        (ICollection) StateLock.becomeExclusiveThread(newStateLevel,
	  Exclusive.ReturnMode.ChildEnumeration, this);
      try
      {
	lock (StateLock)
	{
	  // No-op when already in the target state, or when closed or disconnected, which are final
	  // here.
	  if (skipStateTransition(newStateLevel)) {
	    return;
	  }
        }

	if (childEnum != null)
	{
          // Children move first, depth-first, so they have done their own work before their
          // parent's physical is changed.
          recursiveChangeState(this, newStateLevel, childEnum.GetEnumerator(),
            remainingWork);
	}

        try
	{
          changeStateWork(newStateLevel);

	  if (StateLock.hasReceives ())
	  {
	    remainingWork.Add(this, this);
	  }
	}
        catch (Exception ex)
	{
	  // A failure is recorded instead of thrown, so the state below is still set and the other
	  // children still change state.
	  remainingWork.Add(ex, ex);
	}

        State = newStateLevel;
      }
      finally
      {
	StateLock.releaseExclusiveThread();
      }
    }

    // call some abvious optimizations to transition away this no-op
    // state change request:
    // if we're in disconnect, close, stop states, something already
    // figured out their state and functionality was shut down or
    // stopped in those cases, so don't promote those childrens' state info
    // lock this object (the derived object), and don't increment self's
    // state change count. also relying on synchronized childEnumeration,
    // which is not a 100% guarantee of consistency due to no descendent
    // locking, but otherwise would require a dead lock prone yet fail
    // proof 100% consistent linkjed data structure.
    private bool skipStateTransition(StateLevel newStateLevel)
    {
      StateLevel currentLevel = this.State;
      if (newStateLevel == currentLevel)
      {
	return true;
      }
      // Close and Disconnect cannot be left through changeState.
      switch (currentLevel)
      {
	case StateLevel.Close :
	case StateLevel.Disconnect :
	  return true;
      }
      return false;
    }
    // New non-recurision method
    private void recursiveChangeState(LogicalBase parent,
      StateLevel newStateLevel, System.Collections.IEnumerator childEnumerator,
      Hashtable remainingWork)
    {
      while (childEnumerator.MoveNext())
      {
	LogicalBase child = (LogicalBase) childEnumerator.Current;
	child.changeStateWithoutWaitForNoReceives(newStateLevel, remainingWork);
      }
    }

    internal void throwIfClosed()
    {
      // Note that close is a stronger state than stop, and will also cover the no-stop state
      // scenario as well.  For code readability, we leave the states be, so that for a reader
      // first looking at the code, he would see the close and stop states mentioned seperately

      if (rawState == StateLevel.Close)
      {
        throw new MessagingAlreadyClosedException("Application has already closed " + this);
      }
    }

    internal void throwIfDisconnected()
    {
      // Chains the first recorded disconnect cause from the root Context when there is one.
      if (rawState == StateLevel.Disconnect)
      {
	System.String reason = "Application socket has disconnected";
        System.Exception dEx = ((Context) root).disconnectException ;
	if(dEx != null)
	{
	  throw new MessagingAlreadyClosedException (reason, reason, dEx);
	}
        throw new MessagingAlreadyClosedException (reason);
      }
    }

    /// <summary>
    /// Both read and write need the exclusive lock; throwNonExclusive enforces this.
    /// </summary>
    internal StateLevel State
    {
      get
      {
        StateLevel result;
        lock (StateLock)
        {
	  StateLock.throwNonExclusive();
          result = rawState;
	}
        return result;
      }
      set
      {
        StateLevel oldState;
	Physical.PhysicalBase physicalToBePausedOrResumed;
	lock (StateLock)
        {
	  StateLock.throwNonExclusive();
          oldState = rawState;
          rawState = value;
	  // Wakes consumers blocked in Monitor.Wait on a stopped session.
	  Monitor.PulseAll(StateLock);
	  // Only a move from Stop to Start resumes the physical, and outside the monitor so resume
	  // work does not hold it.
	  if ((StateLevel.Start == rawState) && 
	    (StateLevel.Stop == oldState))
	  {
	    physicalToBePausedOrResumed = this.physical;
	  }
	  else
	  {
	    physicalToBePausedOrResumed = null;
	  }
	}

	if (physicalToBePausedOrResumed != null)
	{
	  physicalToBePausedOrResumed.scheduleResume();
	}
      }
    }

    internal Physical.PhysicalBase Physical 
    { 
      get { return physical; } set { this.physical = value; }
    }
    internal Exclusive StateLock { get { return stateLock; } }
    internal readonly System.Collections.Generic.IDictionary<long, LogicalBase> children;
    private Physical.PhysicalBase physical;
    private readonly Exclusive stateLock;
    internal StateLevel rawState = StateLevel.LargestIndex;

    internal abstract void changeStateWork(StateLevel stateLevel);
  }
}
