/*
 * Context is the root of the logical tree: it has no parent, so LogicalBase sets root to itself,
 * and its children are connection factories. Lookups run under its exclusive lock at Create level.
 * Close and CloseAll set the state and shut down the transport. onDisconnect records the first
 * disconnect exception, moves the tree to Disconnect and raises an exception event on every
 * connection under every factory.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using BelnoRio.Messaging.Physical;
using BelnoRio.Messaging.Util;

namespace BelnoRio.Messaging
{
  internal sealed class Context : LogicalBase, IContext
  {
    private ContextPhysical ExclusiveContext(StateLevel stateLevel)
    {
      return (ContextPhysical) StateLock.becomeExclusiveThread(stateLevel,
        Exclusive.ReturnMode.GetPhysical, this);
    }

    internal Context(PhysicalBase physical) :
      base(null, physical, new Exclusive(), new Dictionary<long, LogicalBase>())
    {
      // Logging is set up every time a context is built.
      Logger.InitLog();
    }

    /// <param name="paramMap">Key::java.lang.String;Value::java.lang.String 
    /// [serviceURI provider adress to use]
    /// [principal username to use to authenticate]
    /// [credentials password to use to authenticate]
    /// </param>
    public static Context CreateContext(IDictionary<string,object> paramMap)
    {
      // The physical context builds the logical Context, and this method returns that logical
      // object.
      return ContextPhysical.CreateContext(paramMap).LogicalContext;
    }

    /// <summary>
    /// Callers must release the exclusive lock in finally after using the returned physical.
    /// </summary>
    private ContextPhysical ExclusivePhysical(StateLevel stateLevel)
    {
      return (ContextPhysical) StateLock.becomeExclusiveThread(stateLevel,
	Exclusive.ReturnMode.GetPhysical, this);
    }

    public IDestination LookupDestination(string name)
    {
      ContextPhysical physical = ExclusivePhysical(StateLevel.Create);
      try
      {
	return physical.LookupDestination(name);
      }
      finally
      {
	StateLock.releaseExclusiveThread();
      }
    }

    public IConnectionFactory LookupConnectionFactory(string name)
    {
      ContextPhysical physical = ExclusivePhysical(StateLevel.Create);
      try
      {
	return physical.LookupConnectionFactory(name);
      }
      finally
      {
	StateLock.releaseExclusiveThread();
      }
    }

    public void Close()
    {
      // Close does not call changeState, so children are not moved one by one. It holds the lock,
      // runs the Close work itself and sets State even if that work throws.
      StateLock.becomeExclusiveThread(StateLevel.Close,
	Exclusive.ReturnMode.None, this);
      try
      {
        try
        {
	  changeStateWork(StateLevel.Close);
        }
        finally
        {
	  // Context's change state work handles all stop/disconnects internally. 
	  // We only need to call the change state to set the correct state
	  State = StateLevel.Close;
        }

        // The transport is shut down only when no factory still holds a connection.
        if (NoActiveChildren)
        {
          getPhysical().transport.Shutdown(null);
        }
      }
      finally
      {
	this.StateLock.releaseExclusiveThread();
      }
    }

    /// <summary>
    /// True when there are no factories, or when every factory has an empty children map. The first
    /// factory found with a connection sets false and ends the loop; the finally still releases the
    /// lock that iteration took.
    /// </summary>
    internal bool NoActiveChildren
    {
      get
      {
	bool result = true;
	lock (StateLock)
	{
	  if (children.Count != 0)
	  {
	    IEnumerator<KeyValuePair<long, LogicalBase>> childrenEnum =
	      children.GetEnumerator();
	    while (childrenEnum.MoveNext())
	    {
	      // Every child of a context is cast to ConnectionFactory, so any other child type would
	      // throw here.
	      ConnectionFactory childFactory =
		(ConnectionFactory) childrenEnum.Current.Value;
	      StateLock.becomeExclusiveThread(
		childFactory.State, Exclusive.ReturnMode.None,
		childFactory);
	      try
	      {
		lock (childFactory.StateLock)
	        {
	          if (childFactory.children.Count > 0)
	          {
		    result = false;
		    break;
	          }
	        }
	      }
	      finally
	      {
		StateLock.releaseExclusiveThread();
	      }
	    }
	  }
	}
	return result;
      }
    }

    //======= LogicalBase Implementation ========
    internal override void changeStateWork(StateLevel statelevel)
    {
      switch(statelevel)
      {
         case StateLevel.Close :
         {
	   // IsCloseAll, set by CloseAll, decides between the physical CloseAll and Close.
	   if (((ContextPhysical) getPhysical()).IsCloseAll)
	   {
             ((IContext) getPhysical()).CloseAll();
	   }
	   else
	   {
             ((IContext) getPhysical()).Close();
	   }
           break;
	 }
      }
    }

    /// <summary>
    /// CloseAll, unlike Close, goes through changeState, so every factory and connection below is
    /// closed and removed from its parent. The transport is shut down in finally, without the
    /// active-children check.
    /// </summary>
    public void CloseAll()
    {
      try
      {
        ((ContextPhysical) getPhysical()).IsCloseAll = true;
	changeState(StateLevel.Close);
      }
      finally
      {
        getPhysical().transport.Shutdown(null);
      }
    }

    /// <summary>
    /// Holds the first disconnect cause; throwIfDisconnected on any object in the tree reads it
    /// through root.
    /// </summary>
    internal System.Exception disconnectException;

    internal void onDisconnect(ContextPhysical physical,
      System.Exception disconnectException)
    {
      StateLock.becomeExclusiveThread(StateLevel.Disconnect,
	Exclusive.ReturnMode.None, this);
      try
      {
	lock (StateLock)
	{
	  // this means that the physical is from a different instance
	  // when the physical is closed, the connection handler is
	  // unregistered
	  if (!object.ReferenceEquals(this.Physical, physical))
	  {
	    // The finally below still releases the lock on this early return.
	    return;
	  }

	  // make sure the disconnectException is not overwritten
	  // multiple disconnects
	  if (this.disconnectException == null)
	  {
	    this.disconnectException = disconnectException;
	  }
	}

        // If the context is already Close or Disconnect, changeState skips the transition, but the
        // loop below still notifies every connection.
        changeState(StateLevel.Disconnect);

	// Nofity connections of disconnect
        foreach(ConnectionFactory factory in children.Values)
        {
          foreach(Connection connection in factory.children.Values)
          {
	    ConnectionPhysical connPhysical =
	      (ConnectionPhysical) connection.Physical;
	    // Every event wraps the recorded first cause, not necessarily the exception passed to this
	    // call.
	    connPhysical.OnException(connection,
	      new ExceptionEventArgs (new MessageException (
	        "Disconnect detected", this.disconnectException)));
          }
        }
      }
      finally
      {
	StateLock.releaseExclusiveThread();
      }
    }
  }
}
