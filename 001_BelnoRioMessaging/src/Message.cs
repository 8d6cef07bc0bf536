/*
 * Base for the message classes. It wraps a ProxyMessage that holds header fields, properties and
 * body, and exposes them through the IMessage members. Destination and reply-to are kept twice: as
 * IDestination wrappers, and as ProxyDestination values on the proxy. Each setter updates both
 * copies. The proxy's BodyWritable and PropertiesWritable flags gate body reads, body writes and
 * property writes, and ClearBody and ClearProperties reopen them. CreateMessage maps a proxy type
 * code to the matching subclass, and the typed property getters convert stored values through
 * JMSConvert.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Collections;

using BelnoRio.Messaging.Util;
using BelnoRio.Messaging.Proxy;
using BelnoRio.Messaging.Transport;

namespace BelnoRio.Messaging
{
    abstract class Message : IMessage
    {

        /// <summary>
        /// Holds all wire-level state. Subclasses such as BytesMessage reach their body through a
        /// typed view of it.
        /// </summary>
        protected ProxyMessage proxyMsg;
        /// <summary>
        /// Assigned through the internal property. While it is null, Acknowledge only logs.
        /// </summary>
        private AcknowledgementHandler acknowledgementHandler;

        /// <summary>
        /// Cached wrappers for the proxy's reply-to and destination. The wrapping constructor
        /// builds them from the proxy, and the setters keep them in step with it.
        /// </summary>
        private IDestination jmsReplyTo;
        private IDestination jmsDestination;

        /// <summary>
        /// Wraps an existing proxy and builds the destination wrappers from it. An unsupported
        /// destination type throws IllegalStateException here.
        /// </summary>
        protected internal Message(ProxyMessage proxyMessage)
        {
            proxyMsg = proxyMessage;

            jmsDestination = CreateDestination(proxyMsg.Destination);
            jmsReplyTo = CreateDestination(proxyMsg.ReplyTo);
        }


        /// <summary>
        /// Subclasses drop their body content here; ClearBody calls this after making the body
        /// writable.
        /// </summary>
        abstract protected void NullBody();

        /// <summary>
        /// Returns null for null, and otherwise a Queue or Topic wrapper chosen by destination
        /// type. The log line is written only for queues and only at verbose level.
        /// </summary>
        private IDestination CreateDestination(ProxyDestination proxyDestination)
        {
            if (proxyDestination == null)
            {
                return null;
            }


            if (proxyDestination.DestinationType == Constants.DestinationType.Queue)
            {
                if (Logger.IsLoggable(Logger.Category.LogicalMsg, Logger.Level.Verbose))
                {
                    Logger.Log("Queue created");
                }
                return new Queue(proxyDestination);
            }
            else if (proxyDestination.DestinationType == Constants.DestinationType.Topic)
            {
                return new Topic(proxyDestination);
            }
            else
            {
                throw new IllegalStateException("Destination type " + proxyDestination.DestinationType + " is not supported");
            }
        }


        /// <summary>
        /// Builds a new message from its parts. The destinations must be Destination instances,
        /// because their ProxyDestination is copied onto the proxy and any other IDestination
        /// implementation fails the cast.
        /// </summary>
        public Message(String correlationId, IDestination jmsDestination, IDestination jmsReplyTo, String jmsType, int messageType)
        {
            proxyMsg = ProxyMessage.CreateMessage((sbyte)messageType);

            proxyMsg.CorrelationID = correlationId;

            this.jmsDestination = jmsDestination;
            if (jmsDestination != null)
                proxyMsg.Destination = ((Destination)jmsDestination).ProxyDestination;

            this.jmsReplyTo = jmsReplyTo;

            // Reads the field just set through the property, so this tests the same value as
            // jmsReplyTo.
            if (JMSReplyTo != null)
                proxyMsg.ReplyTo = ((Destination)JMSReplyTo).ProxyDestination;
            proxyMsg.JMSType = jmsType;
        }


        /// <summary>
        /// The type code is narrowed to sbyte, so only values from -128 to 127 keep their meaning;
        /// 200, for example, becomes -56.
        /// </summary>
        public static IMessage CreateMessage(int proxyMessageType)
        {
            ProxyMessage proxyMessage = ProxyMessage.CreateMessage((sbyte)proxyMessageType);
            return CreateMessage(proxyMessage);
        }

        /// <summary>
        /// Picks the subclass from the proxy's type code. Each cast assumes the proxy object
        /// matches its code, and an unknown code throws NotSupportedException.
        /// </summary>
        public static Message CreateMessage(ProxyMessage proxyMessage)
        {
            int proxyMessageType = proxyMessage.Type;
            switch (proxyMessageType)
            {
                case ProxyMessage.BYTESMESSAGEIMPL: return new BytesMessage((ProxyBytesMessage)proxyMessage);
                case ProxyMessage.HDRMESSAGEIMPL: return new HeaderMessage((ProxyHdrMessage)proxyMessage);
                case ProxyMessage.MAPMESSAGEIMPL: return new MapMessage((ProxyMapMessage)proxyMessage);
                case ProxyMessage.OBJECTMESSAGEIMPL: return new ObjectMessage((ProxyObjectMessage)proxyMessage);
                case ProxyMessage.STREAMMESSAGEIMPL: return new StreamMessage((ProxyStreamMessage)proxyMessage);
                case ProxyMessage.TEXTMESSAGEIMPL: return new TextMessage((ProxyTextMessage)proxyMessage);
            }
            throw new NotSupportedException("Message type is not supported");
        }


        internal AcknowledgementHandler AcknowledgementHandler
        {
            get { return acknowledgementHandler; }
            set { acknowledgementHandler = value; }
        }

        internal ProxyMessage Proxy
        {
            get
            {
                return proxyMsg;
            }
        }

        internal PrimitiveMap Properties
        {
            get
            {
                return proxyMsg.Properties;
            }
        }

        /// <summary>
        /// Writes need BodyWritable to be true, and CheckReadMode needs it false. Since one flag
        /// drives both checks, a body is never readable and writable at the same time.
        /// </summary>
        protected void CheckWriteMode()
        {
            if (Proxy.BodyWritable == false)
                throw new MessageNotWriteableException("Message is in read only mode");
        }

        protected void CheckReadMode()
        {
            if (Proxy.BodyWritable != false)
                throw new MessageNotReadableException("Message is not in read mode");
        }

        /// <summary>
        /// Returns the stored value unchanged when it already fits the requested type, for example
        /// an int asked for as int. Otherwise, including the null of a missing key, JMSConvert
        /// produces the result or throws.
        /// </summary>
        private Object GetMapEntryValue(String key, Type returnType) 
        {
            Object returnVal = null;
            try {
                returnVal = proxyMsg.Properties[key];
                if (returnVal != null && returnType.IsAssignableFrom(returnVal.GetType())) {
                    return returnVal;
                }
                return JMSConvert.GetConverted(returnVal, returnType);
            } catch (MessageException e) {
                throw e;
            } catch (System.FormatException e) {  // so when the caller catches this, it won't catch MessageException
                throw e;
            } catch (Exception e) {
                throw new MessageException("Problem retrieving value", e);
            }
        }
        #region IMessage Members

        public string JMSMessageID
        {
            get { return proxyMsg.MessageId; }
        }

        public long JMSTimestamp
        {
            get { return proxyMsg.Timestamp; }
        }

        /// <summary>
        /// Encodes the correlation id as UTF-16 big-endian, two bytes per char, so "AB" gives 00 41
        /// 00 42. The setter decodes the same way, and a null array clears the id.
        /// </summary>
        public byte[] JMSCorrelationIDAsBytes
        {
            get
            {
                if (JMSCorrelationID == null)
                {
                    return null;
                }

                try
                {
                    return System.Text.Encoding.BigEndianUnicode.GetBytes(JMSCorrelationID);
                }
                catch (Exception e)
                {
                    throw new MessageException("Error converting correlation id string to UTF-16BE byte[]", e);
                }
            }

            set
            {
                if (value == null)
                {
                    JMSCorrelationID = null;
                    return;
                }
                try
                {
                    JMSCorrelationID = System.Text.Encoding.BigEndianUnicode.GetString(value);
                }
                catch (Exception e)
                {
                    throw new MessageException("Error converting correlation id from byte[] to UTF-16BE string", e);
                }
            }

        }

        public string JMSCorrelationID
        {
            get
            {
                return proxyMsg.CorrelationID;
            }
            set
            {
                proxyMsg.CorrelationID = value;
            }
        }

        /// <summary>
        /// The setter updates both the cached wrapper and the proxy field; null clears both.
        /// </summary>
        public IDestination JMSReplyTo
        {
            get
            {
                return jmsReplyTo;
            }
            set
            {
                jmsReplyTo = value;

                if (value == null)
                {
                    proxyMsg.ReplyTo = null;
                }
                else
                {
                    proxyMsg.ReplyTo = ((Destination)value).ProxyDestination;
                }

            }
        }

        /// <summary>
        /// Uses the same pairing of wrapper field and proxy field as JMSReplyTo.
        /// </summary>
        public IDestination JMSDestination
        {
            get
            {
                return jmsDestination;
            }
            set
            {
                jmsDestination = value;
                if (value != null)
                {
                    proxyMsg.Destination = ((Destination)value).ProxyDestination;
                }
                else
                {
                    proxyMsg.Destination = null;
                }
            }
        }

        /// <summary>
        /// Stored on the proxy as an int and cast back without checking, so an unknown code shows
        /// up as an unnamed enum value.
        /// </summary>
        public Constants.DeliveryMode JMSDeliveryMode
        {
            get
            {
                return (Constants.DeliveryMode)proxyMsg.DeliveryMode;
            }
            set
            {
                proxyMsg.DeliveryMode = (int)value;
            }
        }

        public Boolean JMSRedelivered
        {
            get
            {
                return proxyMsg.Redelivered;
            }
            set
            {
                proxyMsg.Redelivered = value;
            }
        }

        public string JMSType
        {
            get
            {
                return proxyMsg.JMSType;
            }
            set
            {
                proxyMsg.JMSType = value;
            }
        }

        public long JMSExpiration
        {
            get
            {
                return proxyMsg.Expiration;
            }
            set
            {
                proxyMsg.Expiration = value;
            }
        }

        public int JMSPriority
        {
            get
            {
                return proxyMsg.Priority;
            }
            set
            {
                proxyMsg.Priority = value;
            }
        }

        /// <summary>
        /// Replaces the map instead of emptying it, and reopens properties for writing, which
        /// SetObjectProperty requires.
        /// </summary>
        public void ClearProperties()
        {
            proxyMsg.Properties = new PrimitiveMap();
            Proxy.PropertiesWritable = true;
        }

        public bool PropertyExists(string name)
        {
            return proxyMsg.Properties.ContainsKey(name);
        }

        /// <summary>
        /// Raw lookup; any failure is wrapped in a MessageException that names the key.
        /// </summary>
        private Object GetProperty(String propertyKeyName) 
        {
            try {
                return proxyMsg.Properties[propertyKeyName];
            } catch (Exception e) {
                throw new MessageException("Error retrieving property '" + propertyKeyName + "'", e);
            }
        }

        /// <summary>
        /// The result of the first call is discarded. The call only makes a failing lookup report
        /// the property name before conversion runs. The other typed getters follow the same two
        /// steps.
        /// </summary>
        public bool GetBooleanProperty(string name)
        {
            GetProperty(name);
            return (bool)GetMapEntryValue(name, typeof(bool));
        }

        public sbyte GetByteProperty(string name)
        {
            GetProperty(name);
            return (sbyte)GetMapEntryValue(name, typeof(sbyte));
        }

        public short GetShortProperty(string name)
        {
            GetProperty(name);
            return (short)GetMapEntryValue(name, typeof(short));
        }

        public int GetIntProperty(string name)
        {
            GetProperty(name);
            return (int)GetMapEntryValue(name, typeof(int));
        }

        public long GetLongProperty(string name)
        {
            GetProperty(name);
            return (long)GetMapEntryValue(name, typeof(long));
        }

        public float GetFloatProperty(string name)
        {
            GetProperty(name);
            return (float)GetMapEntryValue(name, typeof(float));
        }

        public double GetDoubleProperty(string name)
        {
            GetProperty(name);
            return (double)GetMapEntryValue(name, typeof(double));
        }

        public string GetStringProperty(string name)
        {
            GetProperty(name);
            return (string)GetMapEntryValue(name, typeof(string));
        }

        public  object GetObjectProperty(string name)
        {
            // Returns the stored value without any conversion.
            return GetProperty(name);
        }

        public IEnumerator GetPropertyNames()
        {
            return proxyMsg.Properties.Keys.GetEnumerator();
        }

        /// <summary>
        /// Every typed setter routes through SetObjectProperty and so shares its checks.
        /// </summary>
        public void SetBooleanProperty(string name, bool value)
        {
            SetObjectProperty(name, value);
        }

        public void SetByteProperty(string name, sbyte value)
        {
            SetObjectProperty(name, value);
        }

        public void SetShortProperty(string name, short value)
        {
            SetObjectProperty(name, value);
        }

        public void SetIntProperty(string name, int value)
        {
            SetObjectProperty(name, value);
        }

        public void SetLongProperty(string name, long value)
        {
            SetObjectProperty(name, value);
        }

        public void SetFloatProperty(string name, float value)
        {
            SetObjectProperty(name, value);
        }

        public void SetDoubleProperty(string name, double value)
        {
            SetObjectProperty(name, value);
        }

        public void SetStringProperty(string name, string value)
        {
            SetObjectProperty(name, value);
        }

        /// <summary>
        /// Checks run in order: properties writable, name not null or empty, then value type. A
        /// byte is refused with a hint about unsigned bytes, byte[] and char are refused outright,
        /// and null passes every check.
        /// </summary>
        public void SetObjectProperty(string name, object value)
        {
            if (Proxy.PropertiesWritable != true)
            {
                throw new MessageNotWriteableException("Message is not in writable mode for properties");
            }
            if (name == null || name.Equals(String.Empty))
            {
                throw new ArgumentException("Property name (" + name + ") can not be null or empty string");
            }
            if (value != null && value is byte)
            {
                throw new MessageFormatException("Property value type (" + value.GetType() + ") is not supported. See documentation for information on using unsigned bytes");
            }
            if (value != null &&
                (value is byte[] || value is Char))
            {
                throw new MessageFormatException("Property value type (" + value.GetType() + ") is not supported");
            }
            try
            {
                // An ArgumentException from the map is turned into a MessageFormatException that
                // carries the key and value.
                proxyMsg.Properties[name] = value;
            }
            catch (ArgumentException e)
            {
                throw new MessageFormatException("Invalid argument. Key=" + name + " Value=" + value, e);
            }
        }

        /// <summary>
        /// Passes this message to the handler. Without a handler, the only effect is a verbose log
        /// line.
        /// </summary>
        public void Acknowledge()
        {
            if (acknowledgementHandler != null)
            {
                acknowledgementHandler.Invoke(this);
            }
            else
            {
                String s = "No Action taken because session mode is not " + Constants.SessionMode.CLIENT_ACKNOWLEDGE;
                if (Logger.IsLoggable(Logger.Category.LogicalMsg, Logger.Level.Verbose))
                {
                    Logger.LogLn(s);
                }
            }
        }

        /// <summary>
        /// Leaves the body writable and emptied by the subclass, so the next step on the message is
        /// writing.
        /// </summary>
        public void ClearBody()
        {
            Proxy.BodyWritable = true;
            NullBody();
        }

        #endregion
    }
}
