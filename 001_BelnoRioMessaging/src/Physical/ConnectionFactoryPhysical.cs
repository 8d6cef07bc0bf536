/*
 * Builds client connections against a connection factory that lives on the server, identified by
 * the remote id taken from a lookup response. Creating a connection first allocates and registers
 * a local exception-listening service on the shared transport. It then sends a two-way create
 * request carrying that service's id and the credentials, blocks for the server's reply, and wraps
 * the reply and the service in a ConnectionPhysical. The logical ConnectionFactory is built
 * through createLogical and read back through LogicalConnectionFactory.
 */
using System;

using BelnoRio.Messaging;
using BelnoRio.Messaging.Transport;
using BelnoRio.Messaging.Proxy;
using BelnoRio.Messaging.Util;

namespace BelnoRio.Messaging.Physical
{

    /// <summary>
   /// Unified Messaging  
   /// <para>
   /// Physical ConnectionFactory impl.
   /// </para>
   /// </summary>
internal sealed class ConnectionFactoryPhysical : PhysicalBase, IConnectionFactory
	{
        
        public ConnectionFactory LogicalConnectionFactory
        {
            get
            {
                return (ConnectionFactory)getLogical();
            }
        }

		/// <summary>
		/// Shares the context's transport and uses the context as parent; the remote id from the
		/// lookup response addresses every request this factory sends.
		/// </summary>
		internal ConnectionFactoryPhysical(ContextPhysical physical,
                                 ProxyContextLookupConnectionFactoryResponse response)
            : base(physical.transport, physical, response.RemoteConnectionFactoryId)
        {
        }

        internal override LogicalBase createLogical(LogicalBase logicalParent)
        {
            return new ConnectionFactory(logicalParent, this);
        }

        private static string CONNECTION_CREATE_ERROR = "Error creating a connection";
    
        public IConnection CreateConnection()
        {
            // No credentials: both user name and password go out as null.
            return CreateConnection(null,null);
        }
        
        public IConnection CreateConnection(String userName, String password)
        {
            //create a ConnectionExceptionListeningService
            ConnExceptionListeningService clSvc =
                new ConnExceptionListeningService(transport,
                    transport.AllocateServiceID());
            
            // Registered before the create request goes out, so the id carried in that request
            // already names a registered service on this transport.
            transport.RegisterService(clSvc.ServiceId, clSvc);

            if ( Logger.IsLoggable( Logger.Category.PhysicalMsg, Logger.Level.Verbose ) )
            {
                Logger.Log( "Connection listener service created and registered" );
            }

            //send a creat request to server and get the connection remote id 
            ISendHandlerTwoWay send = transport.CreateTwoWay(RemoteServiceId);

            send.Send(new ProxyConnectionCreateRequest(clSvc.ServiceId,
                userName, password, false, transport.GetScratchId()));

            // The reply is cast to ProxyConnectionCreateResponse; CONNECTION_CREATE_ERROR is the
            // text handed to GetResponse for the failure case.
            ProxyConnectionCreateResponse response =
                (ProxyConnectionCreateResponse)GetResponse(
                    CONNECTION_CREATE_ERROR, send, true);

            ConnectionPhysical connectionPhysical =
                new ConnectionPhysical(this, response, clSvc);

            if ( Logger.IsLoggable( Logger.Category.PhysicalMsg, Logger.Level.Verbose ) )
            {
                Logger.Log( "New connection created" );
            }

            return connectionPhysical;
        }
	}
}
