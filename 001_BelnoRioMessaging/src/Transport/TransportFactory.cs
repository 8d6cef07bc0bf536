namespace BelnoRio.Messaging.Transport
{
    using System;

    /// <summary>
    /// For the transport to anounce the arrival of a stream
    /// 
    /// to anounce: all listeners of the announcement will have (at least) a 
    ///    reference to the Transport object as well as its own reader thread.
    ///    Their job is to invoke the receive call.
    ///    There may be only one any listener for a given transport connection
    ///    event. Until the recieve call is called, we don't know who it is to be.
    /// </summary>
    public class TransportFactory
    {
        /// <summary>
        /// A private lock object, so no outside code can take the lock that guards listener.
        /// </summary>
        static TransportFactoryLock lockTF = new TransportFactoryLock();

        /// <summary>
        /// Only one listener is held. A later registration replaces the earlier one.
        /// </summary>
        private static IServiceOneWay listener;


        /// <summary>
        /// Registers the transport.
        /// </summary>
        /// <param name="service">The service.</param>
        public static void RegisterTransportListener(IServiceOneWay service)
        {
            lock (lockTF)
            {
                listener = service;
            }
        }

        /// <summary>
        /// Anounces the transport.
        /// </summary>
        /// <param name="transport">The transport.</param>
        public static void AnnounceTransport(ITransport transport)
        {
            IServiceOneWay listenerLocal;
            // The listener is copied under the lock and invoked outside it, so a slow listener
            // never blocks registration.
            lock (lockTF)
            {
                listenerLocal = TransportFactory.listener;
            }
            // With no listener registered, the announcement is dropped after a message to standard
            // error.
            if (listenerLocal == null)
            {
                Console.Error.Write("No transport listeners?");
                return;
            }
            listenerLocal.Invoke(new TransportAnnouncement(transport));
        }
    }

    /// <summary>
    /// Presents a new transport as a one-way received call. GetRequest is always null, and Pause
    /// and Resume always throw.
    /// </summary>
    class TransportAnnouncement : IReceivedOneWay
    {
        private ITransport transport;
        public ITransport Transport { get { return transport; } }
        /// <summary>
        /// Every announcement reports the same fixed service id.
        /// </summary>
        public long ServiceId { get { return 10000L; } }

        internal TransportAnnouncement(ITransport t)
        {
            transport = t;
        }

        public IMarshalReadable GetRequest()
        {
            return null;
        }

        public void Pause()
        {
            throw new System.SystemException("not implemented");
        }
        public void Resume()
        {
            throw new System.SystemException("not implemented");
        }

    }

    internal class TransportFactoryLock{}

}
