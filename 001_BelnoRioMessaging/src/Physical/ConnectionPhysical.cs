/*
 * Client side of a server connection: each operation sends a two-way request to the connection's
 * remote id over the shared transport and blocks on GetResponse for the reply. Session creation
 * allocates a local service id that travels in the request, and wraps the reply in a
 * SessionPhysical. Setting the client id updates the cached value only after the server's void
 * reply. Exceptions delivered through the exception-listening service created with the connection
 * arrive at OnException, which hands them to the single registered Exception listener, running at
 * most one listener call at a time under exceptionEventLock.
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
   /// Physical Connection impl.
   /// </para>
   /// </summary>    

    internal sealed class ConnectionPhysical
            : PhysicalBase, IConnection
    {
        /// <summary>
        /// Cached client id; it starts from the create response and is replaced only after the
        /// server accepts a new one.
        /// </summary>
        private String clientId;
        /// <summary>
        /// Holds at most one listener; guarded by exceptionEventLock.
        /// </summary>
        private ExceptionEventHandler exceptionListener = null;
        /// <summary>
        /// Guards exceptionListener, listenerInExecution and listenerToRun, and is the monitor that
        /// OnException waits on and pulses.
        /// </summary>
        private readonly Object exceptionEventLock = new Object();
        private readonly ConnExceptionListeningService localExceptionService;
        private readonly IConnectionMetaData connectionMetaData;
        
        internal ConnectionPhysical(ConnectionFactoryPhysical connectionFactoryPhysical,
                                    ProxyConnectionCreateResponse response,
                                    ConnExceptionListeningService localExceptionService)
            : base(connectionFactoryPhysical.transport, connectionFactoryPhysical,response.RemoteConnectionId)
        {
            clientId = response.ClientId;
            acknowledgePolicyAll = response.IsAcknowledgePolicyAll;
            this.localExceptionService = localExceptionService;
            connectionMetaData = response.MetaData;

            // From here on, exceptions delivered to the local exception service are routed to
            // OnException.
            this.localExceptionService.ExceptionListener = new ExceptionEventHandler(OnException);
        }

        internal override LogicalBase createLogical(LogicalBase logicalParent)
        {
            return new Connection(logicalParent, this);
        }

        /// <summary>
        /// Takes a copy of the listener under the lock, waiting first while an earlier call is
        /// still running, then invokes the copy outside the lock so other threads can add or remove
        /// listeners meanwhile; a thread arriving with a second exception blocks in the wait loop
        /// until the first call ends.
        /// </summary>
        public void OnException(IConnection sender, ExceptionEventArgs e)
        {
            lock (exceptionEventLock)
            {
                // No listener registered: the exception is dropped before it is logged.
                if (exceptionListener == null)
                {
                    return;
                }
                // A loop rather than a single wait, since PulseAll wakes every waiter and only the
                // first to get the lock back may claim the slot.
                while (listenerInExecution)
                {
                    if ( Logger.IsLoggable( Logger.Category.PhysicalMsg, Logger.Level.Verbose ) )
                    {
                        Logger.LogError("Listener already in execution. Waiting for it to finish.");
                    }
                    // Wait releases exceptionEventLock until the running call's finally block
                    // pulses it.
                    System.Threading.Monitor.Wait(exceptionEventLock);
                }
                if ( Logger.IsLoggable( Logger.Category.PhysicalMsg, Logger.Level.Error ) )
                {
                    Logger.LogError("" + e.Exception);
                }
                localExArg = e;
                // A local copy is taken because exceptionListener may be cleared or replaced once
                // the lock is released.
                listenerToRun = exceptionListener;
                listenerInExecution = true;
            }
            try
            {
                // The listener receives the logical Connection as sender, not this physical
                // object.
                listenerToRun(LogicalConnection, e);
            }
            catch (Exception inner)
            {
                // Exceptions thrown by the application's listener are logged and swallowed here,
                // so none leaves OnException.
                if ( Logger.IsLoggable( Logger.Category.PhysicalMsg, Logger.Level.Error ) )
				{
				    Logger.LogError ( "App threw exception in callback: " + inner );
				}
            }
            finally
            {
                // Runs even when the listener throws, so waiting threads are woken and can take
                // their turn.
                lock (exceptionEventLock)
                {
                    listenerInExecution = false;
                    listenerToRun = null;
                    System.Threading.Monitor.PulseAll(exceptionEventLock);
                }
            }
        }

        public Connection LogicalConnection
        {
            get
            {
                return ((Connection)getLogical());
            }
        }

        private readonly bool acknowledgePolicyAll;

        internal bool IsAcknowledgePolicyAll
        {
            get
            {
                return acknowledgePolicyAll;
            }
        }
        // Listening to onException()
        private bool listenerInExecution = false;
        private ExceptionEventHandler listenerToRun;
        private ExceptionEventArgs localExArg;

        private static string SESSION_CREATE_ERROR = "Error creating a session";
        
        /// <summary>
        /// The session's local service id is allocated first, because it travels in the create
        /// request and is also handed to the SessionPhysical.
        /// </summary>
        public ISession CreateSession(BelnoRio.Messaging.Constants.SessionMode sessionMode)
        {
            //do local stuff
            long id = transport.AllocateServiceID();
            
            ISendHandlerTwoWay send=transport.CreateTwoWay(RemoteServiceId);
            
            // The transacted flag is derived from the mode; the mode itself is also sent as its
            // integer value.
            bool trans=sessionMode.Equals(Constants.SessionMode.SESSION_TRANSACTED);
            
            send.Send(new ProxySessionCreateRequest(trans,false, (int) sessionMode, id));
            
            ProxySessionCreateResponse response =
                (ProxySessionCreateResponse)GetResponse(
                    SESSION_CREATE_ERROR, send, true);
            
            // Built from the reply, the requested mode, the transacted flag and the same id sent
            // to the server.
            SessionPhysical sessionPhysical =
                new SessionPhysical(this, response, sessionMode,trans,id);

            if ( Logger.IsLoggable( Logger.Category.PhysicalMsg, Logger.Level.Verbose ) )
            {
                Logger.Log( "Session created" );
            }
            
            return sessionPhysical;
        }

        private static string SET_CLIENT_ID_ERROR = "Error setting the client id";

        /// <summary>
        /// Reading returns the cached value with no server round trip.
        /// </summary>
        public String ClientID
        {
            get
            {
                return clientId;
            }

            // The server is asked first; clientId changes only after the void reply comes back, so
            // an exception from GetResponse leaves the previous value in place.
            set
            {
                ISendHandlerTwoWay send = transport.CreateTwoWay(RemoteServiceId);

                send.Send(new ProxyConnectionSetClientIdRequest(value));

                ProxyVoidResponse response =
                    (ProxyVoidResponse) GetResponse(
                        SET_CLIENT_ID_ERROR, send, true);
                
                clientId = value;
            }
        }
        
        /// <summary>
        /// Taken once from the create response; reading it sends no request.
        /// </summary>
        public IConnectionMetaData MetaData
        {
            get
            {
                return connectionMetaData;
            }
        }

        public event ExceptionEventHandler Exception
        {
            // Passing null clears the current listener rather than adding one; a second non-null
            // listener is refused with NotSupportedException until the first is removed.
            add
            {
                lock (exceptionEventLock)
                {
                    if (value == null)
                    {
                        exceptionListener = null;
                        return;
                    }
                    if (exceptionListener != null)
                    {
                        throw new System.NotSupportedException("This even only supports single listener. One listener is already registered. If new listener is to be used instead of current listener, remove existing listener and then register new listener");
                    }
                    exceptionListener = value;
                }
            }
            remove
            {
                lock (exceptionEventLock)
                {
                    // Removes only when the same delegate is passed; any other value, null
                    // included, leaves the listener in place and logs a warning.
                    if (exceptionListener != null && value != null && value == exceptionListener)
                    {
                        exceptionListener = null;
                        return;
                    }
                    if ( Logger.IsLoggable( Logger.Category.PhysicalMsg, Logger.Level.Warning ) )
                    {
                        Logger.LogWarning("ConnectionPhysical.Matching listener not found");
                    }
                    return;
                }
            }
        }


        /// <summary>
        /// Start, Stop and Close share one pattern: send a ProxyConnectionCommandRequest with the
        /// command code to the remote connection, then block until GetResponse returns the server's
        /// void reply or fails with the matching error text.
        /// </summary>
        public void Start()
        {
            ISendHandlerTwoWay sender = transport.CreateTwoWay(RemoteServiceId);
            // Each command waits for the server's void reply.
            sender.Send( new ProxyConnectionCommandRequest(ProxyConnectionCommandRequest.COMMAND_START) );

            ProxyVoidResponse response =
                (ProxyVoidResponse) GetResponse(
                    CONNECTION_START_ERROR, sender, true);
            
            if ( Logger.IsLoggable( Logger.Category.PhysicalMsg, Logger.Level.Verbose ) )
            {
                Logger.Log( "Connection start completed" );
            }
        }

        private static string CONNECTION_START_ERROR = "Error starting a connection";
        
        public void Stop()
        {
            ISendHandlerTwoWay sender = transport.CreateTwoWay(RemoteServiceId);
            sender.Send( new ProxyConnectionCommandRequest(ProxyConnectionCommandRequest.COMMAND_STOP) );
            
            ProxyVoidResponse response =
                (ProxyVoidResponse) GetResponse(
                    CONNECTION_STOP_ERROR, sender, true);
            
            if ( Logger.IsLoggable( Logger.Category.PhysicalMsg, Logger.Level.Verbose ) )
            {
                Logger.Log( "Connection stop completed" );
            }
        }

        private static string CONNECTION_STOP_ERROR = "Error stopping a connection";
        
        public void Close()
        {
            ISendHandlerTwoWay sender = transport.CreateTwoWay(RemoteServiceId);
            sender.Send( new ProxyConnectionCommandRequest(ProxyConnectionCommandRequest.COMMAND_CLOSE) );
            
            ProxyVoidResponse response =
                (ProxyVoidResponse)GetResponse(
                    CONNECTION_CLOSE_ERROR, sender, true);
            
            if ( Logger.IsLoggable( Logger.Category.PhysicalMsg, Logger.Level.Verbose ) )
            {
                Logger.Log( "Connection close completed" );
            }
        }

        private static string CONNECTION_CLOSE_ERROR = "Error closing a connection";
        
    }
}
