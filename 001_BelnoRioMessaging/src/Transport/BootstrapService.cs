namespace BelnoRio.Messaging.Transport
{
    using System;
    using System.Reflection;

    /// <summary>
    /// Creates, by reflection, the service named in a BootstrapRequest and passes the same received
    /// call on to it.
    /// </summary>
    class BootstrapService : IServiceTwoWay
    {
        /// <summary>
        /// Handle the peer's gone
        /// </summary>
        /// <param name="te"></param>
        public void OnPeerGone(TransportError te) { }
        /// <summary>
        /// Handle the shut down of the service
        /// </summary>
        public void OnShutdown() { }
        /// <summary>
        /// Handle unregistration of the service
        /// </summary>
        public void OnUnregister() { }

        public void Invoke(IReceivedTwoWay rr)
        {
            try
            {
                BootstrapRequest bootstrapRequest = (BootstrapRequest)rr.GetRequest();
                // Type.GetType gives null for an unknown name, and IsAssignableFrom(null) is
                // false, so that case also throws below.
                Type type = Type.GetType(bootstrapRequest.BootstrapServiceClassName);
                if (!typeof(IServiceTwoWay).IsAssignableFrom(type))
                    throw new TransportException("Invalid bootstrap service " + bootstrapRequest.BootstrapServiceClassName);
                // The named type needs a public parameterless constructor for
                // Activator.CreateInstance.
                IServiceTwoWay service = (IServiceTwoWay)Activator.CreateInstance(type);
                service.Invoke(rr);
            }
            catch (System.Exception t)
            {
                // Any failure here, including a bad cast or a throwing constructor, goes back to
                // the caller as a TransportError and does not propagate.
                rr.Send(new TransportError(t));
            }
        }
    }
}
