/*
 * ConnectionFactory is the logical factory under a context and shares the context's Exclusive
 * lock, so taking the factory's lock also locks the context. Each CreateConnection holds that lock
 * at Create level, asks the physical factory for a connection and returns the logical connection
 * attached to it. State changes only pass through to its connections, because its changeStateWork
 * is empty.
 */
using System.Collections.Generic;
using BelnoRio.Messaging.Proxy;
using BelnoRio.Messaging.Transport;
using BelnoRio.Messaging.Util;

namespace BelnoRio.Messaging
{
  internal sealed class ConnectionFactory : LogicalBase, 
    IConnectionFactory
  {
    private Physical.ConnectionFactoryPhysical ExclusiveFactory(StateLevel stateLevel)
    {
      return (Physical.ConnectionFactoryPhysical) StateLock.becomeExclusiveThread(stateLevel,
        Exclusive.ReturnMode.GetPhysical, this);
    }

    public ConnectionFactory(LogicalBase parent,
      Physical.PhysicalBase physical) :
      base(parent, physical, parent.StateLock,
      new Dictionary<long, LogicalBase>())
    {
    }

    // ======= changeStateWork =========
    internal override void changeStateWork(StateLevel statelevel)
    {
    }

    public IConnection CreateConnection()
    {
      Physical.ConnectionFactoryPhysical physical = ExclusiveFactory(StateLevel.Create);
      try
      {
        // The lock is released in finally, so a failure in the physical factory still frees the
        // context for other threads.
        return ((Physical.ConnectionPhysical) physical.CreateConnection()).LogicalConnection;
      }
      finally
      {
	StateLock.releaseExclusiveThread();
      }
    }

    public IConnection CreateConnection(string userName, string password)
    {
      Physical.ConnectionFactoryPhysical physical = ExclusiveFactory(StateLevel.Create);
      try
      {
        // The credentials go unchanged to the physical factory.
        return ((Physical.ConnectionPhysical) physical.CreateConnection(userName, password)).LogicalConnection;
      }
      finally
      {
	StateLock.releaseExclusiveThread();
      }
    }
  }
}
