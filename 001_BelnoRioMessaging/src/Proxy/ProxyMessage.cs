/*
 * Abstract base for the proxy message types. It holds the JMS header fields, the properties map
 * and the delivery bookkeeping. Marshal writes a version-1 bit mask whose bits say which optional
 * fields are present, then writes those fields in a fixed order. Unmarshal reads them back in the
 * same order and then marks the body and properties read-only. Subclasses such as
 * ProxyBytesMessage call base.Marshal or base.Unmarshal first and add their body after it.
 * CreateMessage picks a subclass from a type byte, and Copy(ProxyMessage) copies the header part
 * for a subclass's own Copy.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BelnoRio.Messaging.Transport;
using BelnoRio.Messaging.Util;

namespace BelnoRio.Messaging.Proxy{
    internal  	
    abstract class ProxyMessage:IMarshalReadable, IMarshalWritable{
        private static readonly int EXTVERSION = 1;

        /// <summary>
        /// These are the values that subclasses return from Type and that CreateMessage accepts.
        /// NULLMESSAGEIMPL has no case in CreateMessage.
        /// </summary>
        public const int NULLMESSAGEIMPL = 0;
        public const int BYTESMESSAGEIMPL = 1;
        public const int HDRMESSAGEIMPL = 2;
        public const int MAPMESSAGEIMPL = 3;
        public const int OBJECTMESSAGEIMPL = 4;
        public const int STREAMMESSAGEIMPL = 5;
        public const int TEXTMESSAGEIMPL = 6;

        /// <summary>
        /// Bit numbers within the header mask. Marshal sets bits and Unmarshal tests them, so a bit
        /// number and the position of its field in the stream must stay in step on both sides.
        /// </summary>
        private const int _ISPERSISTENT = 1;
        private const int _HASCORRID = 2;
        private const int _HASDESTINATION = 3;
        private const int _HASREPLYTO = 4;
        private const int _ISREDELIVERED = 5;
        private const int _HASTYPE = 6;
        private const int _HASEXPIRATION = 7;
        private const int _HASSTRMESSAGEID = 8;
        private const int _HASPROPERTIES = 9;
        private const int _HAS_TIMESTAMP = 10;
        private const int _HASSEQUENCENUMBER=11;
        private const int _HASPIPELINEGENERATION=12;
        private const int _HASDELIVERYCOUNT=13;
        private const int _HASREDELIVERYLIMIT=14;
        private const int _HASWLMESSAGEID=15;


        /// <summary>
        /// deliveryCount is 0 on a fresh message. It becomes 2 when built from a redelivered
        /// Message, and 1 after Unmarshal when the sender gave no count.
        /// </summary>
        private int deliveryCount=0;
        /// <summary>
        /// seed and counter are used only while hasWLMessageId is true. Together with the timestamp
        /// they form the string that MessageId returns.
        /// </summary>
        private int seed = 0;
        private int counter = 0;
        private bool hasWLMessageId = false;

        int deliveryMode = (int)Constants.DeliveryMode.NON_PERSISTENT ;
        /// <summary>
        /// NonSerialized only affects runtime serialization. Marshal never writes this field, and
        /// Unmarshal sets it equal to deliveryMode.
        /// </summary>
        [NonSerialized]
        int adjustedDeliveryMode = (int)Constants.DeliveryMode.NON_PERSISTENT ;
        long expiration = 0;
        /// <summary>
        /// A value of -1 means no limit was received. In that case Unmarshal does not add the
        /// JMS_BEA_RedeliveryLimit property.
        /// </summary>
        int redeliveryLimit=-1;
        sbyte priority;
        /// <summary>
        /// -1 for timestamp and 0 for expiration mark values that are not set. Marshal sets the bit
        /// for each field and writes it only when it differs from these values.
        /// </summary>
        long timestamp = -1;
        long connectionId = -1;  
        String messageId = null;
        String correlationId = null;
        ProxyDestination destination = null;
        ProxyDestination replyTo = null;
        String jmsTypeName = null;
        bool redelivered = false;
        PrimitiveMap properties = new PrimitiveMap();
        [NonSerialized]
        bool bodyWritable = true;
        [NonSerialized]
        bool propertiesWritable = true;

        /// <summary>
        /// sequenceNumber uses -1 and pipelineGeneration uses 0 to mean absent, in the same way as
        /// the timestamp.
        /// </summary>
        long sequenceNumber = -1;
        int pipelineGeneration = 0;
        bool clientResponsibleForAcknowledge = false;

        public ProxyMessage (){}

        /**
         * Create the givin type of message.
         * <br/>
         * Valid message types are:
         * HDRMESSAGEIMPL
         * BYTESMESSAGEIMPL
         * MAPMESSAGEIMPL
         * OBJECTMESSAGEIMPL
         * STREAMMESSAGEIMPL
         * TEXTMESSAGEIMPL
         */
        public static ProxyMessage CreateMessage(sbyte messageType) {
            // Unknown type values, including NULLMESSAGEIMPL, throw NotSupportedException.
            switch (messageType) {
                case BYTESMESSAGEIMPL:          return new ProxyBytesMessage();
                case HDRMESSAGEIMPL:            return new ProxyHdrMessage();
                case MAPMESSAGEIMPL:            return new ProxyMapMessage();
                case OBJECTMESSAGEIMPL:         return new ProxyObjectMessage();
                case STREAMMESSAGEIMPL:         return new ProxyStreamMessage();
                case TEXTMESSAGEIMPL:           return new ProxyTextMessage();
                default:
                    throw new NotSupportedException("Message type is not supported");
            }
        }


        public ProxyMessage (
            String messageId,
            long timestamp,
            String correlationId,
            Constants.DeliveryMode deliveryMode,
            bool redelivered,
            String jmsTypeName,
            long expiration,
            int priority,
            PrimitiveMap properties,
            ProxyDestination jmsDestination,
            ProxyDestination jmsReplyToDestination) {

            this.messageId = messageId;
            this.timestamp = timestamp; 
            this.correlationId = correlationId;
            this.deliveryMode = (int) deliveryMode;
            this.redelivered = redelivered;
            this.jmsTypeName = jmsTypeName;
            this.expiration = expiration;
            this.priority = (sbyte) priority;
            // The caller's PrimitiveMap is stored as it is, not copied.
            this.properties = properties;
            this.destination = jmsDestination;
            this.replyTo = jmsReplyToDestination;
        }

        public ProxyMessage (Message message) :this(message, null, null){}
        
        /// <summary>
        /// An explicit destination or reply destination takes priority over the one set on the
        /// message. Otherwise the message's own one is cast to Destination, so it must be of that
        /// type.
        /// </summary>
        public ProxyMessage(Message message, Destination destination, Destination replyDestination) {
            this.messageId = message.JMSMessageID;
            this.timestamp = message.JMSTimestamp;
            this.correlationId = message.JMSCorrelationID;
            this.deliveryMode = (int) message.JMSDeliveryMode;
            this.redelivered = message.JMSRedelivered;
            this.jmsTypeName = message.JMSType;
            this.expiration = message.JMSExpiration;
            this.priority = (sbyte) message.JMSPriority;
            this.properties = message.Properties;

            if(destination == null) {
                if(message.JMSDestination != null) {
                    this.destination = ((Destination)(message.JMSDestination)).ProxyDestination;
                }
            } else {
                this.destination = destination.ProxyDestination;
            }

            if(replyDestination == null) {
                if(message.JMSReplyTo != null) {
                    this.replyTo = ((Destination)(message.JMSReplyTo)).ProxyDestination;
                }
            } else {
                this.replyTo = replyDestination.ProxyDestination;
            }
            // A redelivered message starts with a delivery count of 2, which is enough to make
            // PropertyNameCollection list JMSXDeliveryCount.
            if(message.JMSRedelivered) {
                this.deliveryCount = 2;
            }  
        }

        public abstract sbyte Type  { get; }

        public abstract void NullBody();

        public abstract ProxyMessage Copy();

        public abstract int GetMarshalTypeCode();

  
        public void ClearProperties() {
            if (this.properties != null) {
                this.properties.Clear();
            }
        }

        /**
         * Copies the header fields and properties into the given message.
         */
        internal void Copy(ProxyMessage message) {
            message.destination = this.destination;
            message.replyTo = this.replyTo;
            message.deliveryMode = this.deliveryMode;
            message.correlationId = this.correlationId;
            message.deliveryCount = this.deliveryCount;
            message.jmsTypeName = this.jmsTypeName;
            message.expiration = this.expiration;
            message.priority = this.priority;
            message.clientResponsibleForAcknowledge = this.clientResponsibleForAcknowledge;
            message.connectionId = this.connectionId;
            message.messageId = this.messageId;
            message.hasWLMessageId = this.hasWLMessageId;
            message.seed = this.seed;
            message.counter = this.counter;
            message.timestamp = this.timestamp;
            if (this.properties != null) {
                // The copy gets its own PrimitiveMap instance, built from this map, rather than
                // the same reference.
                message.properties = new PrimitiveMap((IDictionary<String, Object>) this.properties);
            }
        }


        public String CorrelationID{
            get{
                return this.correlationId;
            }
            set{
                this.correlationId = value;
            }
        }

        public ProxyDestination Destination{
            get{
                return this.destination;
            }
            set{
                this.destination = value;
            }
        }

        public ProxyDestination ReplyTo{
            get{
                return this.replyTo;
            }
            set{
                this.replyTo = value;
            }
        }

        public int DeliveryMode{
            get{
                return this.deliveryMode;
            }
            set{
                this.deliveryMode = value;
            }
        }

        public int AdjustedDeliveryMode{
            get{
                return this.adjustedDeliveryMode;
            }
            set{
                this.adjustedDeliveryMode = value;
            }
        }

        public bool Redelivered{
            get{
                return this.redelivered;
            }
            set{
                this.redelivered = value;
            }
        }

        public bool ClientResponsibleForAcknowledge{
            get{
                return this.clientResponsibleForAcknowledge;
            }
            set{
                this.clientResponsibleForAcknowledge = value;
            }
        }

        public long Expiration{
            get{
                return this.expiration;
            }
            set{
                this.expiration = value;
            }
        }

        /// <summary>
        /// JMSPriority is a read-only view of the same value as Priority.
        /// </summary>
        public int JMSPriority{
            get{
                return this.priority;
            }
        }

        public int Priority{
            get{
               return this.priority;
            }
            set{
               // Priority is stored as sbyte. In C#'s default unchecked context, values outside
               // -128 to 127 wrap, so 4 stays 4 but 200 becomes -56.
               this.priority = (sbyte) value; 
            }
        }

        internal PrimitiveMap Properties{
            get{
                return this.properties;
            }
            set{
                this.properties = value;
            }
        }

        public ICollection<String> PropertyNameCollection{
            get{
                List<String> col;

                if (properties == null) {
                    col = new List<String>();
                }else{
                    col = new List<String>(properties.Keys);
                }

                // JMSXDeliveryCount is added only when properties are read-only and the map does
                // not already hold it, as it does after Unmarshal.
                if (deliveryCount > 0 && !propertiesWritable && !col.Contains("JMSXDeliveryCount")) {
                    col.Add ("JMSXDeliveryCount");
                }
                
                return col;
            }
        }

        public long Timestamp{
            get{
                return this.timestamp;
            }
            internal set{
                this.timestamp = value;
            }
        }

        public long ConnectionId{
            get{
                return this.connectionId;
            }
            set{
                this.connectionId = value;
            }
        }

        public String MessageId
        {
            // Setting a string id clears hasWLMessageId, so the getter returns that string from
            // then on.
            internal set {
                this.messageId = value;
                this.hasWLMessageId = false;
            }
            get {
                // With seed 5, timestamp 100 and counter 7, the getter returns "ID:<5.100.7>".
                if (this.hasWLMessageId) {
                    return "ID:<" + this.seed + "." + this.timestamp + "." + this.counter + ">";
                } else {
                    return this.messageId;
                }
            }
        }

        internal long SequenceNumber {
            get {
                return this.sequenceNumber;
            }
        }

        internal int PipelineGeneration {
            get {
                return this.pipelineGeneration;
            }
        }

        public bool BodyWritable{
            get{
                return this.bodyWritable;
            }
            set{
                this.bodyWritable = value;
            }
        }

        public bool PropertiesWritable{
            get{
                return this.propertiesWritable;
            }
            set{
                this.propertiesWritable = value;
            }
        }

        public String JMSType{
            get{
                return this.jmsTypeName;
            }
            set{
                this.jmsTypeName = value;
            }
        }

        /// <summary>
        /// A null map and an empty map both count as having no properties, so Marshal sends no
        /// property block for either.
        /// </summary>
        public bool HasProperties {
            get {
                return (this.properties != null) && (this.properties.Count != 0);
            }
        }

        /// <summary>
        /// Only these nine names count as header fields. JMSMessageID and JMSX-prefixed names are
        /// not among them.
        /// </summary>
        internal static readonly String[] headerFields = 
        {
            "JMSCorrelationID",
            "JMSDeliveryMode",
            "JMSDestination",
            "JMSExpiration",
            "JMSPriority",
            "JMSRedelivered",
            "JMSReplyTo",
            "JMSTimestamp",
            "JMSType" 
        };

        /// <summary>
        /// The "JMS" prefix check is a quick filter before an exact, case-sensitive match.
        /// "JMSXDeliveryCount" returns false, and a null name throws.
        /// </summary>
        public static bool IsHeaderField( String name) {
            if (name.StartsWith("JMS")) { 
                for (int i=0;i<headerFields.Length;i++) {      
                    if (name.Equals(headerFields[i])) { 
                        return true;
                    }
                }
            }
            return false;
        }

        #region IMarshalReadable Interface

        public virtual void Unmarshal (IMarshalReader mr) {
            MarshalBitMask mask = new MarshalBitMask();
            mask.Unmarshal(mr);

            if (mask.Version != EXTVERSION) {
                throw new IllegalStateException("Version is incompabible");
            }

            // Persistence is a single bit, not a field, so every delivery mode other than
            // PERSISTENT arrives as NON_PERSISTENT.
            if (mask.IsSet (_ISPERSISTENT)) { 
                this.deliveryMode = (int) Constants.DeliveryMode.PERSISTENT;
            } else { 
                this.deliveryMode = (int) Constants.DeliveryMode.NON_PERSISTENT;
            }

            this.adjustedDeliveryMode = this.deliveryMode;

            if (mask.IsSet  ( _HASSTRMESSAGEID )) {
                this.messageId = mr.ReadString();
            }

            // A message can carry both a string id and the seed and counter pair. The getter
            // prefers the pair.
            if (mask.IsSet  ( _HASWLMESSAGEID )) {
                this.seed = mr.ReadInt();
                this.counter = mr.ReadInt();
                this.hasWLMessageId = true;
            }

            if (mask.IsSet (_HAS_TIMESTAMP)) {
                this.timestamp = mr.ReadLong();
            }

            if (mask.IsSet(_HASCORRID)) {
                this.correlationId = mr.ReadString();
            }

            if (mask.IsSet (_HASDESTINATION)) {
                this.destination = new ProxyDestination();
                this.destination.Unmarshal(mr);
            }

            if (mask.IsSet (_HASREPLYTO)) {
                this.replyTo = new ProxyDestination();
                this.replyTo.Unmarshal(mr);
            }

            this.redelivered = mask.IsSet(_ISREDELIVERED);

            if (mask.IsSet(_HASTYPE)) {
                this.jmsTypeName = mr.ReadString();
            }

            if (mask.IsSet(_HASEXPIRATION)) {
                this.expiration = mr.ReadLong();
            }

            // The delivery count defaults to 1 when the sender does not send one.
            if (mask.IsSet( _HASDELIVERYCOUNT )) {
                this.deliveryCount = mr.ReadInt();
            } else {
                this.deliveryCount = 1;
            }

            if (mask.IsSet( _HASREDELIVERYLIMIT )) {
                this.redeliveryLimit = mr.ReadInt();
            }
            
            // Priority has no bit and is always read, right after the optional delivery fields.
            this.priority = mr.ReadByte();

            // The map is replaced, and JMSXDeliveryCount (plus the redelivery limit, when one is
            // present) goes into it before the wire properties are read into the same map.
            this.properties = new PrimitiveMap();
            this.properties["JMSXDeliveryCount"] = this.deliveryCount;
            
            if (this.redeliveryLimit != -1) { 
                this.properties["JMS_BEA_RedeliveryLimit"] = this.redeliveryLimit;
            } 

            if (mask.IsSet (_HASPROPERTIES)) {
                this.properties.Unmarshal(mr);
            } 

            if (mask.IsSet( _HASSEQUENCENUMBER )) {
                this.sequenceNumber = mr.ReadLong();
            }

            if (mask.IsSet( _HASPIPELINEGENERATION )) {
                this.pipelineGeneration = mr.ReadInt();
            }

            // A received message starts with both its body and its properties read-only.
            this.BodyWritable = false;
            this.PropertiesWritable = false;
        }

        #endregion

        #region IMarshalWritable Interface
        /// <summary>
        /// Fields are written in the same order Unmarshal reads them. This method never sets the
        /// delivery-count or redelivery-limit bits, so those two fields are never written.
        /// </summary>
        public virtual void Marshal(IMarshalWriter mw) {
            MarshalBitMask mask = new MarshalBitMask((byte)EXTVERSION);

            if (this.messageId != null) {
                mask.SetBit(_HASSTRMESSAGEID);
            }

            if (this.hasWLMessageId) {
                mask.SetBit (_HASWLMESSAGEID);
            }

            if (this.timestamp != -1) { 
                mask.SetBit(_HAS_TIMESTAMP);
            }

            if (this.deliveryMode == (int) Constants.DeliveryMode.PERSISTENT) {
                mask.SetBit(_ISPERSISTENT);
            }

            if (this.correlationId != null) {
                mask.SetBit(_HASCORRID);
            }

            if (this.destination != null) {
                mask.SetBit(_HASDESTINATION);
            }

            if (this.replyTo != null) {
                mask.SetBit(_HASREPLYTO);
            }

            if (this.redelivered) {
                mask.SetBit(_ISREDELIVERED);
            }

            if (this.jmsTypeName != null) {
                mask.SetBit(_HASTYPE);
            }

            if (this.expiration != 0) {
                mask.SetBit(_HASEXPIRATION);                
            }

            // HasProperties is evaluated once, so the mask bit and the property block written
            // later are based on the same result.
            bool hasProps = this.HasProperties;

            if (hasProps) {
                mask.SetBit(_HASPROPERTIES);
            }

            if (this.sequenceNumber != -1) {
                mask.SetBit(_HASSEQUENCENUMBER);
            }

            if (this.pipelineGeneration != 0) {
                mask.SetBit(_HASPIPELINEGENERATION);
            }

            // The mask has to come first, because the reader decides from it which fields to
            // expect.
            mask.Marshal(mw);

            if (this.messageId != null) {
                mw.WriteString(this.messageId);
            }
            if (this.hasWLMessageId) {
                mw.WriteInt(this.seed);
                mw.WriteInt(this.counter);
            }
            if (this.timestamp != -1) { 
                mw.WriteLong(this.timestamp);
            }

            if (this.correlationId != null) {
                mw.WriteString(this.correlationId);
            }

            if (this.destination != null) {
                this.destination.Marshal(mw);
            }

            if (this.replyTo != null) {
                this.replyTo.Marshal(mw);
            }

            if (this.jmsTypeName != null) {
                mw.WriteString(this.jmsTypeName);
            }
            
            if (this.expiration != 0) {
                mw.WriteLong(this.expiration);
            }

            // Priority is written for every message, between expiration and the properties,
            // matching where Unmarshal reads it.
            mw.WriteByte(this.priority);

            if (hasProps) { 
                this.properties.Marshal(mw);
            }

            if (this.sequenceNumber != -1) {
                mw.WriteLong(this.sequenceNumber);
            }
            if (this.pipelineGeneration != 0) {
                mw.WriteInt(this.pipelineGeneration);
            }    
        }


        #endregion
    }
}
