/*
 * ConnExceptionListeningService is a one-way service bound to a transport. It takes each pushed
 * exception datagram and passes it to the connection's registered exception handler. The
 * peer-gone, shutdown and unregister callbacks do nothing.
 */
using System;

using BelnoRio.Messaging.Transport;
using BelnoRio.Messaging.Proxy;

namespace BelnoRio.Messaging.Physical
{
  public sealed class ConnExceptionListeningService :
    AbstractService, IServiceOneWay, IService
  {
    private ExceptionEventHandler connectionExceptionListener;

    internal ExceptionEventHandler ExceptionListener
    {
      get { return this.connectionExceptionListener; }
      set { this.connectionExceptionListener = value; }
    }

    internal override ITransport GetTransport()
    {
      return this.transport;
    }

    private ITransport transport;

    public ConnExceptionListeningService(ITransport transport,
      long serviceId) : base(serviceId, null)
    {
      this.transport = transport;
    }

    #region IService implementation

    public void Invoke(IReceivedOneWay handler)
    {
      IMarshalReadable request = handler.GetRequest();
      // A transport failure arrives in place of a request and becomes a MessageException carrying
      // the transport's exception.
      if (request is TransportError)
      {
        throw new MessageException(
          "Error getting request from proxy",
          ((TransportError)request).Exception);
      }
      // Any other request type fails this cast with InvalidCastException.
      ProxyPushExceptionRequest datagram = (ProxyPushExceptionRequest)request;

      // With no handler set, the pushed exception is dropped.
      if (connectionExceptionListener !=
	null)
      {
        // The sender is null, so handlers cannot tell which connection raised the event.
        connectionExceptionListener.Invoke(null,
	  new ExceptionEventArgs(datagram.Exception));
      }
    }

    public void OnPeerGone(TransportError te)
    {
    }

    public void OnShutdown()
    {
      // nothing to do
    }

    public void OnUnregister()
    {
      // nothing to do
    }

    #endregion
  }
}
