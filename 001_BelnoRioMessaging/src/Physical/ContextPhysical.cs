/*
 * Creates and drives a client-side naming context over a transport. CreateContext builds the
 * transport from the parameter map, sends a create request to the transport's bootstrap service,
 * waits for the reply and registers the new object under a freshly allocated service ID so
 * transport events reach it. Destination and connection factory lookups first check a lazily built
 * local map, otherwise send a two-way request to the remote context ID and store the answer under
 * the same name. Close and CloseAll send the same request type with a different flag, and
 * transport loss or shutdown is forwarded to the logical Context through onDisconnect.
 */
using System.Collections.Generic;
using BelnoRio.Messaging.Proxy;
using BelnoRio.Messaging.Transport;
using BelnoRio.Messaging.Util;
using System;

namespace BelnoRio.Messaging.Physical
{
    internal sealed class ContextPhysical : PhysicalBase, IContext, IService
    {
        public bool IsCloseAll
        {
            get
            {
                return closeAll;
            }
            set
            {
                closeAll = value;
            }
        }

        /// <summary>
        /// Passes no logical parent and hands the remote context ID from the create response to the
        /// base class, which is the ID the lookup and close requests later address through
        /// RemoteServiceId.
        /// </summary>
        internal ContextPhysical(ITransport transport, ProxyContextCreateResponse response)
            : base(transport, null, response.RemoteContextId)
        {
        }

        /// <summary>
        /// The logical side is a Context wrapping this object; LogicalContext and the IService
        /// callbacks cast back to Context, so this must keep returning that type.
        /// </summary>
        internal override LogicalBase createLogical(LogicalBase logicalParent)
        {
            return new Context(this);
        }

        internal ITransport Transport
        {
            get
            {
                return transport;
            }
        }

        public static ContextPhysical CreateContext(IDictionary<string, object> paramMap)
        {
            ITransport transport = T3TransportFactory.CreateT3Transport(paramMap);
            if (Logger.IsLoggable(Logger.Category.PhysicalMsg, Logger.Level.Verbose))
            {
                Logger.Log("Transport created");
            }

            // No remote context exists yet, so the create request goes to the transport's
            // bootstrap service rather than to a context ID.
            long serviceId = transport.BootstrapServiceId;
            IDictionary<string, object> map = T3TransportFactory.EncryptMap(transport,
                    paramMap);
            // The socket timeout and heartbeat settings are taken out of the map before the
            // request is built, so they do not travel in the create request; the full paramMap has
            // already been used to create the transport.
            map.Remove("SocketTimeout");
            map.Remove("HeartBeatPeriodMillis");
            map.Remove("MaxMissedHeartbeats");
            ProxyContextCreateRequest request = new ProxyContextCreateRequest(
                    map);
            ISendHandlerTwoWay sendHandler = transport.CreateTwoWay(
                    serviceId);
            sendHandler.Send(request);
            // Waits for the reply, with CREATE_CONTEXT_ERROR as the error text, and casts it to
            // the create response, whose remote context ID the constructor then uses.
            ProxyContextCreateResponse response = (ProxyContextCreateResponse)GetResponse(
                    CREATE_CONTEXT_ERROR, sendHandler, true);
            ContextPhysical contextPhy = new ContextPhysical(transport, response);

            if (Logger.IsLoggable(Logger.Category.PhysicalMsg, Logger.Level.Verbose))
            {
                Logger.Log("Context creatation completed");
            }

            // Registering this object under a new local service ID is what lets the transport call
            // the IService methods below when the peer goes away or the transport shuts down.
            long contextServiceId = transport.AllocateServiceID();
            transport.RegisterService(contextServiceId, contextPhy);

            if (Logger.IsLoggable(Logger.Category.PhysicalMsg, Logger.Level.Verbose))
            {
                Logger.Log("Context service registered with transport");
            }

            return contextPhy;
        }

        public Context LogicalContext
        {
            get
            {
                return (Context)getLogical();
            }
        }

        public IDictionary<string, object> Environment
        {
            get
            {
                // The map is created on first use and serves as the one name cache for both
                // destinations and connection factories, so the two kinds of lookup share a
                // namespace.
                if (envMap == null)
                {
                    envMap = new PrimitiveMap();
                }
                return envMap;
            }
        }

        public IDestination LookupDestination(string name)
        {
            if (Environment.ContainsKey(name))
            {
                if (Logger.IsLoggable(Logger.Category.PhysicalMsg,
                    Logger.Level.Verbose))
                {
                    Logger.Log("Destination found in local cache of Context." +
                        " Returning from local cache");
                }
                // Because the cache is shared, a name first cached by LookupConnectionFactory
                // holds a factory, and this cast then throws InvalidCastException instead of
                // returning a destination.
                return (IDestination)Environment[name];
            }

            // On a cache miss the request is addressed to the remote context ID, and GetResponse
            // blocks for the matching reply.
            ISendHandlerTwoWay sendHandler = transport
                    .CreateTwoWay(RemoteServiceId);
            sendHandler
                    .Send(new ProxyContextLookupDestinationRequest(name));
            ProxyContextLookupDestinationResponse response = (ProxyContextLookupDestinationResponse)GetResponse(
                    LOOKUP_DEST_ERROR, sendHandler, true);
            // newDestination turns the returned ProxyDestination into a Queue or a Topic according
            // to its queue flag.
            IDestination dest = response.newDestination();

            // Local caching of destination
            Environment[name] = dest;

            if (Logger.IsLoggable(Logger.Category.PhysicalMsg,
                Logger.Level.Verbose))
            {
                Logger.Log("Destination retrieved from proxy");
            }
            return dest;
        }

        public IConnectionFactory LookupConnectionFactory(string name)
        {
            if (Environment.ContainsKey(name))
            {
                if (Logger.IsLoggable(Logger.Category.PhysicalMsg,
                    Logger.Level.Verbose))
                {
                    Logger.Log("ConnectionFactory found in local cache" +
                        " of Context");
                }
                return (IConnectionFactory)Environment[name];
            }

            ISendHandlerTwoWay sendHandler = transport
                    .CreateTwoWay(RemoteServiceId);
            sendHandler
                    .Send(new ProxyContextLookupConnectionFactoryRequest(
                            name));
            ProxyContextLookupConnectionFactoryResponse response = (ProxyContextLookupConnectionFactoryResponse)GetResponse(
                    LOOKUP_FACTORY_ERROR, sendHandler, true);
            // The factory reply is wrapped in a ConnectionFactoryPhysical with this context as
            // parent, and its logical object is what gets cached and returned to the caller.
            ConnectionFactoryPhysical cfPhy = new ConnectionFactoryPhysical(
                this, response);
            object cf = cfPhy.getLogical();

            // Caching connectionfactory locally
            Environment.Add(name, cf);

            if (Logger.IsLoggable(Logger.Category.PhysicalMsg,
                Logger.Level.Verbose))
            {
                Logger.Log("ConnectionFactory retrieved from proxy");
            }
            return (IConnectionFactory)cf;
        }

        /// <summary>
        /// Close and CloseAll differ only in the flag passed to ProxyContextCloseRequest and the
        /// error text; both wait for the reply before returning.
        /// </summary>
        public void Close()
        {
            ISendHandlerTwoWay sendHandler = transport.CreateTwoWay(
                    RemoteServiceId);
            sendHandler.Send(new ProxyContextCloseRequest(false));
            ProxyVoidResponse response = (ProxyVoidResponse)GetResponse(CLOSE_ERROR, sendHandler, true);
        }

        public void CloseAll()
        {
            ISendHandlerTwoWay sendHandler = transport.CreateTwoWay(
                    RemoteServiceId);
            sendHandler.Send(new ProxyContextCloseRequest(true));
            ProxyVoidResponse response = (ProxyVoidResponse)GetResponse(CLOSE_ALL_ERROR, sendHandler, true);
        }

        /// <summary>
        /// A null transport error still signals a disconnect, only with a null exception; otherwise
        /// the error is logged and its exception passed on to the logical Context.
        /// </summary>
        void IService.OnPeerGone(TransportError te)
        {
            Exception exp;
            if (te != null)
            {
                if (Logger.IsLoggable(Logger.Category.PhysicalMsg,
                    Logger.Level.Verbose))
                {
                    Logger.Log("The connection is broken: " + te.ToString());
                }
                exp = te.Exception;
            }
            else
            {
                exp = null;
            }
            ((Context)logical).onDisconnect(this, exp);
        }

        /// <summary>
        /// Shutdown is reported to the logical Context as a disconnect with no exception, the same
        /// call used for a lost peer.
        /// </summary>
        void IService.OnShutdown()
        {
            ((Context)logical).onDisconnect(this, null);
        }

        void IService.OnUnregister()
        {
        }

        /// <summary>
        /// These texts are the first argument to GetResponse for each request; the close and
        /// close-all texts are identical, so the two calls cannot be told apart by this message.
        /// </summary>
        private static String LOOKUP_DEST_ERROR =
            "Error looking up a destination";
        private static String LOOKUP_FACTORY_ERROR =
            "Error looking up a conenction factory";
        private static String CLOSE_ERROR = "Error closing a context";
        private static String CLOSE_ALL_ERROR = "Error closing a context";
        private static String CREATE_CONTEXT_ERROR =
            "Error creating a context";

        /// <summary>
        /// Stays null until the Environment property is first read.
        /// </summary>
        private IDictionary<string, object> envMap;
        private bool closeAll;
    }
}
