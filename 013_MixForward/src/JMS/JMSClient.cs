/*
 * Subscribes to a fixed broker topic and keeps reconnecting on a five-second timer. Start creates
 * a timer whose ticks call connect, which acts only while State is Diconnected. connect builds a
 * naming context from the URL and credentials, and init then looks up the connection factory and
 * topic, opens a connection with a unique client id, an auto-acknowledge session and a consumer,
 * and starts delivery. Text messages reach callers through OnMessage, and a connection exception
 * sets State back to Diconnected so a later tick reconnects. State sits behind a lock because
 * timer ticks, the connection's exception callback and callers all touch it. Dispose stops the
 * timer before closing the context.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

using System.Collections.Generic;

using System.Threading;

using BelnoRio.Messaging;

using DRAREREX.Misc;

using System.Diagnostics;

namespace JMS
{
    /// <summary>
    /// JMS Client
    /// Usage :
    /// uri - Receipt URI (require resource-manager attribute in context.xml for JMS resource, see context sample)
    /// user - JMS user with access right to receipts (jms_publisher)
    /// password
    /// JMS host = tcp://host:port
    /// 
    /// var client = new JMSClient(uri, user, password)
    /// client.OnMessage += (sender, args) =>
    /// {
    ///     // MessageId - JMS message id
    ///     // Message - JMS message
    /// };
    /// client.Start();
    /// </summary>
    public class JMSClient : IDisposable
    {



        /// <summary>
        /// Carries the broker's message id and the text body of one received text message to
        /// OnMessage handlers.
        /// </summary>
        public class JMSMessageArgs : EventArgs
        {
            public string MessageId { get; set; }
            public string Message { get; set; }
        }

        /// <summary>
        /// Name that init looks up in the naming context to obtain the connection factory.
        /// </summary>
        private static readonly string CONN_FACTORY = "pip.common.XAConnectionFactory";

        /// <summary>
        /// Prefix for the connection client id; init appends a dot and an upper-case GUID, so each
        /// connection gets its own id.
        /// </summary>
        private static readonly string CLIENT_ID = "pip.ExampleClientCCTV";
        private static readonly string SUBSCRIPTION = "pip.ExampleSubscription";

        /// <summary>
        /// Destination name that connect passes to init on every attempt.
        /// </summary>
        public const string TOPIC = "pip.receipts.POSLogLineByLine";

        /// <summary>
        /// Drives the reconnect attempts; it is null before Start and after Dispose.
        /// </summary>
        private Timer _timer;

        /// <summary>
        /// init replaces this with each new context, and closeContext closes everything that was
        /// made through it.
        /// </summary>
        private IContext _context;
        private IConnectionFactory _connectionFactory;
        private IConnection _connection;
        private ISession _session;
        private IMessageConsumer _subscriber;
        private ITopic _topic;

        private string _url;
        private string _user;
        private string _password;
        /// <summary>
        /// Gets client state
        /// </summary>
        public EClientState State
        {
            get
            {
                lock (_stateLock)
                {
                    return _state;
                }
            }
            set
            {
                lock (_stateLock)
                {
                    _state = value;
                }
            }
        }
        /// <summary>
        /// Read and written only through State, which takes _stateLock.
        /// </summary>
        private EClientState _state { get; set; }

        private object _stateLock = new object();
        public JMSClient(string url, string user, string password)
        {
            _url = url;
            _user = user;
            _password = password;
            // Starting as Diconnected lets the first timer tick attempt a connection.
            State = EClientState.Diconnected;
        }

        public void Start()
        {
            // A due time of 0 runs the first attempt at once on a thread-pool thread, then every
            // 5000 ms; ticks do nothing while State is Connecting or Connected.
            _timer = new Timer(timerCallback, this, 0, 5000);
        }

        /// <summary>
        /// Returns true only when this call set up a connection. It returns false when State was
        /// not Diconnected or when the attempt threw; on a throw State goes back to Diconnected and
        /// OnError gets the exception, so the next tick retries.
        /// </summary>
        private bool connect()
        {
            if (State == EClientState.Diconnected)
            {
                try
                {
                    // Marking Connecting before the slow context and lookup calls makes ticks that
                    // fire during this attempt skip connecting.
                    State = EClientState.Connecting;
                    System.Diagnostics.Trace.WriteLine("Debug Start get Context");
                    var context = getInitialContext(_url, _user, _password);
                    System.Diagnostics.Trace.WriteLine("Debug Stop get Context");
                    init(context, TOPIC);
                    State = EClientState.Connected;
                    CSU.Call(this, OnConnected, EventArgs.Empty);
                    return true;
                }
                catch (Exception e)
                {
                    State = EClientState.Diconnected;
                    CSU.Call(this, OnError, e);
                }
            }

            return false;
        }




        private void timerCallback(object state)
        {
            connect();
        }

        private static IContext getInitialContext(string url, string user, string password)
        {

            IDictionary<string, object> properties = new Dictionary<string, object>();
            properties["belnorio.naming.provider.url"] = url;
            if (!string.IsNullOrEmpty(user))
            {
                properties["java.naming.security.principal"] = user;
            }

            // The password entry uses the same user check, so with an empty user and a password of
            // "x" the map holds only the provider URL.
            if (!string.IsNullOrEmpty(user))
            {
                properties["java.naming.security.credentials"] = password;
            }

            return ContextFactory.CreateContext(properties);
        }

        /// <summary>
        /// connect calls this with TOPIC once a context is built, and any lookup or creation
        /// failure here goes to connect's catch. The client id is set and the message handler
        /// attached before the connection is started, so delivery begins only once both are in
        /// place.
        /// </summary>
        public void init(IContext context, string topicName)
        {
            // What an earlier try left, failed or dropped, is closed before it is replaced.
            closeContext();
            _context = context;
            _connectionFactory = context.LookupConnectionFactory(CONN_FACTORY);
            _topic = (ITopic)context.LookupDestination(topicName);
            _connection = _connectionFactory.CreateConnection();
            // Raises OnDisconnected only when leaving a non-Diconnected state, so repeated
            // exceptions after one drop are reported once; setting Diconnected lets the next tick
            // reconnect.
            _connection.Exception += (s,a) =>
            {
                if(State != EClientState.Diconnected)
                    CSU.Call(this, OnDisconnected, EventArgs.Empty);
                State = EClientState.Diconnected;
                
            };
            _connection.ClientID = string.Format("{0}.{1}", CLIENT_ID, Guid.NewGuid().ToString().ToUpper());
            _session = _connection.CreateSession(Constants.SessionMode.AUTO_ACKNOWLEDGE);

            _topic = (ITopic)context.LookupDestination(topicName);

            IDestination dest = context.LookupDestination(topicName);
            
            _subscriber = _session.CreateConsumer(dest);
            
            _subscriber.Message += onMessage;
            _connection.Start();

        }

        /// <summary>
        /// Fires when a text message is received.
        /// </summary>
        public event EventHandler<JMSClient.JMSMessageArgs> OnMessage;

        public event EventHandler<EventArgs> OnConnected;

        public event EventHandler<EventArgs> OnDisconnected;

        public event ContainingEventHandler<Exception> OnError;

        /// <summary>
        /// Messages that are not text messages are dropped without raising any event.
        /// </summary>
        private void onMessage(IMessageConsumer consumer, MessageEventArgs args)
        {
            ITextMessage tmsg = args.Message as ITextMessage;
            if (tmsg != null)
            {
                CSU.Call(this, OnMessage, new JMSMessageArgs() 
                { 
                    MessageId = tmsg.JMSMessageID,
                    Message = tmsg.Text 
                });
            }
        }



        /// <summary>
        /// Stopping the timer first keeps a tick from reconnecting after the context is closed.
        /// </summary>
        public void Dispose()
        {
            if (_timer != null)
            {
                _timer.Dispose();
                _timer = null;
            }

            closeContext();
        }

        /// <summary>
        /// Closes the context with the connection, session and consumer made through it, and its
        /// link to the broker.
        /// </summary>
        private void closeContext()
        {
            if (_context != null)
            {
                try
                {
                    _context.CloseAll();
                }
                catch
                {
                    // Ignore errors on close
                }

                // Clearing _context makes a later closeContext call a no-op.
                _context = null;
                _connection = null;
            }
        }

        public enum EClientState
        {
            Diconnected,
            Connecting,
            Connected
        }

    }
}
