/*
 * Maps the numeric type codes used by the proxy messages to the objects that can read them. Each
 * readable or writable class returns one of the constants below from GetMarshalTypeCode. A caller
 * that has a type code passes it to CreateMarshalReadable, gets back an empty instance, and then
 * calls that instance's Unmarshal to fill it from the same reader. Only codes for data that comes
 * back to the client (responses, pushed requests, text messages and connection metadata) have a
 * case. Request codes and most message body codes return null.
 */
using BelnoRio.Messaging.Transport;

namespace BelnoRio.Messaging.Proxy{
    public class MarshalReadableFactory : IMarshalReadableFactory
    {
        /// <summary>
        /// The type codes form one numbered sequence. Every request, response and message class
        /// reports its code from here, so changing a value changes which class
        /// CreateMarshalReadable builds for it. Odd and even values do not reliably mark requests
        /// and responses; CONNECTION_COMMAND_REQUEST is 8, for example.
        /// </summary>
        public const int PROXY_CONTEXT_CREATE_REQUEST = 1;
        public const int PROXY_CONTEXT_CREATE_RESPONSE = 2;
        public const int PROXY_CONTEXT_LOOKUP_CONNECTION_FACTORY_REQUEST = 3;
        public const int PROXY_CONTEXT_LOOKUP_CONNECTION_FACTORY_RESPONSE = 4;
        public const int PROXY_CONTEXT_LOOKUP_DESTINATION_REQUEST = 5;
        public const int PROXY_CONTEXT_LOOKUP_DESTINATION_RESPONSE = 6;
        public const int PROXY_CONTEXT_CLOSE_REQUEST = 7;
        public const int PROXY_CONNECTION_COMMAND_REQUEST = 8;
        public const int PROXY_CONNECTION_CREATE_REQUEST = 9;
        public const int PROXY_CONNECTION_CREATE_RESPONSE = 10;
        public const int PROXY_CONNECTION_SET_CLIENT_ID_REQUEST = 11;
        public const int PROXY_CONSUMER_CLOSE_REQUEST = 12;
        public const int PROXY_CONSUMER_CREATE_REQUEST = 13;
        public const int PROXY_CONSUMER_CREATE_RESPONSE = 14;
        public const int PROXY_CONSUMER_INCREMENT_WINDOW_CURRENT_REQUEST = 15;
        public const int PROXY_CONSUMER_RECEIVE_REQEUST = 16;
        public const int PROXY_CONSUMER_RECEIVE_RESPONSE = 17;
        public const int PROXY_CONSUMER_SET_LISTENER_REQUEST = 18;
        public const int PROXY_CONSUMER_SET_LISTENER_RESPONSE = 19;
        public const int PROXY_DESTINATION_CREATE_REQUEST = 20;
        public const int PROXY_DESTINATION_CREATE_RESPONSE = 21;
        public const int PROXY_PRODUCER_CLOSE_REQUEST = 22;
        public const int PROXY_PRODUCER_CREATE_REQUEST = 23;
        public const int PROXY_PRODUCER_CREATE_RESPONSE = 24;
        public const int PROXY_PRODUCER_SEND_REQUEST = 25;
        public const int PROXY_PRODUCER_SEND_RESPONSE = 26;
        public const int PROXY_REMOVE_SUBSCRIPTION_REQUEST = 27;
        public const int PROXY_SESSION_ACKNOWLEDGE_REQUEST = 28;
        public const int PROXY_SESSION_CLOSE_REQUEST = 29;
        public const int PROXY_SESSION_CREATE_REQUEST = 30;
        public const int PROXY_SESSION_CREATE_RESPONSE = 31;
        public const int PROXY_SESSION_RECOVER_REQUEST = 32;
        public const int PROXY_SESSION_RECOVER_RESPONSE = 33;
        public const int PROXY_SESSION_SET_REDELIVERY_DELAY_REQUEST = 34;
        public const int PROXY_TEXT_MESSAGE_IMPL = 35;
        public const int PROXY_BYTES_MESSAGE_IMPL = 36;
        public const int PROXY_MAP_MESSAGE_IMPL = 37;
        public const int PROXY_STREAM_MESSAGE_IMPL = 38;
        public const int PROXY_OBJECT_MESSAGE_IMPL = 39;
        public const int PROXY_PRIMITIVE_MAP = 40;
        public const int PROXY_DESTINATION_IMPL = 41;
        public const int PROXY_BOOTSTRAP_RESPONSE = 42;
        public const int PROXY_PUSH_EXCEPTION_REQUEST = 43;
        public const int PROXY_PUSH_MESSAGE_REQUEST = 44;
        public const int PROXY_PUSH_MESSAGE_RESPONSE = 45; 
        public const int PROXY_VOID_RESPONSE = 46;
        public const int PROXY_ACKNOWLEDGE_INFO = 47;
        public const int PROXY_HDR_MESSAGE_IMPL = 48;
        public const int PROXY_SESSION_WINDOW_TURN_REQUEST = 49;
        public const int PROXY_CONNECTION_METADATA_IMPL = 50;
        public const int PROXY_PUSH_MESSAGE_LIST_REQUEST = 51;

        /// <summary>
        /// Returns a new, unfilled instance for the code. Because the method is virtual, a subclass
        /// can add codes and fall back to this switch.
        /// </summary>
        public virtual IMarshalReadable CreateMarshalReadable(int marshalTypeID){
           
            // Only the listed codes are mapped. PROXY_TEXT_MESSAGE_IMPL builds a ProxyTextMessage,
            // but the bytes, map, stream, object and header message codes have no case here.
            switch(marshalTypeID) {
                case PROXY_CONTEXT_CREATE_RESPONSE:
                    return new ProxyContextCreateResponse();
                case PROXY_CONTEXT_LOOKUP_CONNECTION_FACTORY_RESPONSE:
                    return new ProxyContextLookupConnectionFactoryResponse();
                case PROXY_CONNECTION_CREATE_RESPONSE:
                    return new ProxyConnectionCreateResponse();
                case PROXY_CONTEXT_LOOKUP_DESTINATION_RESPONSE:
                    return new ProxyContextLookupDestinationResponse();
                case PROXY_PRODUCER_CREATE_RESPONSE:
                    return new ProxyProducerCreateResponse();
                case PROXY_CONSUMER_CREATE_RESPONSE:
                    return new ProxyConsumerCreateResponse();
                case PROXY_CONSUMER_RECEIVE_RESPONSE:
                    return new ProxyConsumerReceiveResponse();
                case PROXY_CONSUMER_SET_LISTENER_RESPONSE:
                    return new ProxyConsumerSetListenerResponse();
                case PROXY_DESTINATION_CREATE_RESPONSE:
                    return new ProxyDestinationCreateResponse();
                case PROXY_PRODUCER_SEND_RESPONSE:
                    return new ProxyProducerSendResponse();
                case PROXY_SESSION_CREATE_RESPONSE:
                    return new ProxySessionCreateResponse();
                case PROXY_SESSION_RECOVER_RESPONSE:
                    return new ProxySessionRecoverResponse();
                case PROXY_TEXT_MESSAGE_IMPL:
                    return new ProxyTextMessage();
                case PROXY_BOOTSTRAP_RESPONSE:
                    return new ProxyBootstrapResponse();
                case PROXY_PUSH_EXCEPTION_REQUEST:
                    return new ProxyPushExceptionRequest();
                case PROXY_PUSH_MESSAGE_REQUEST:
                    return new ProxyPushMessageRequest();
                case PROXY_PUSH_MESSAGE_LIST_REQUEST:
                    return new ProxyPushMessageListRequest();
                case PROXY_VOID_RESPONSE:
                    return new ProxyVoidResponse();
                case PROXY_CONNECTION_METADATA_IMPL:
                    return new ProxyConnectionMetaData();
            }
            // Null is returned for every unmapped code, including all request codes, so callers
            // must check for null before calling Unmarshal.
            return null;
        }
    }
}
