/*
 * Holds the body of a bytes message in a MemoryStream and adds it to the header encoding that
 * ProxyMessage produces. Marshal and Unmarshal first run the base header code, then handle a
 * version-1 bit mask whose _HAS_DATA bit says whether a length-prefixed byte block follows.
 * BodyBytes, Stream and NullBody all replace or expose that one stream, and Copy goes through
 * BodyBytes so that the copy gets its own stream.
 */
using System;
using System.IO;
using BelnoRio.Messaging.Transport;

/**
 * <code>ProxyBytesMessage</code> is the proxy for a BytesMessage.
 *
 * <P>BytesMesssage used to send a message containing a stream of uninterpreted bytes.
 *
 * @see         javax.jms.BytesMessage
 * @see         javax.jms.Message
 */
namespace BelnoRio.Messaging.Proxy{
    sealed class ProxyBytesMessage:ProxyMessage {
        private static readonly int EXTVERSION = 1;
        /// <summary>
        /// _HAS_DATA is a bit number in this class's own mask. It is separate from the header bits
        /// in ProxyMessage.
        /// </summary>
        private static readonly int _HAS_DATA = 1;
        /** 
         * Stream that can read the data and return output or read all the data 
         * and spit out a byte array.
         */
        MemoryStream stream;

        public ProxyBytesMessage() {
            stream = new MemoryStream();
        }

        public override String ToString() {
            return "BytesMessage[" + this.MessageId + " bytes length = " + this.stream.Length + "]";
        }

        public override void Marshal(IMarshalWriter mw) {
            base.Marshal(mw);
            MarshalBitMask mask = new MarshalBitMask((byte)EXTVERSION);
            // An empty or null stream sets no bit, so nothing follows the mask. The receiver then
            // keeps the empty stream that its constructor made.
            if (this.stream  != null && this.stream.Length !=0 )  {
                mask.SetBit(_HAS_DATA);  
            }
            mask.Marshal(mw);

            if (mask.IsSet(_HAS_DATA)) {
                mw.WriteInt(Convert.ToInt32(this.stream.Length));
                // GetBuffer returns the stream's underlying array, which can be longer than the
                // content. Only Length bytes are written. For example, a 10-byte body in a
                // 256-byte buffer sends 10 bytes.
                mw.Write(this.stream.GetBuffer(), 0, Convert.ToInt32(this.stream.Length));
            }
        }

        public override int GetMarshalTypeCode() {
            return MarshalReadableFactory.PROXY_BYTES_MESSAGE_IMPL;
        }

        public override void Unmarshal (IMarshalReader mr) {
            base.Unmarshal(mr);
            MarshalBitMask mask = new MarshalBitMask();
            mask.Unmarshal(mr);

            if (mask.Version != EXTVERSION) {
                throw new IllegalStateException("Version is incompabible");
            }

            if ( mask.IsSet ( _HAS_DATA ) )  {
                // The length is a signed int, and a negative value is rejected before any
                // allocation.
                int l = mr.ReadInt();
                if (l < 0) {
                    throw new IllegalStateException("Invalid bytes message length " + l);
                }
                this.stream = new MemoryStream();
                // The read buffer is capped at 8192 bytes. A length of 20000 is read in chunks of
                // 8192, 8192 and 3616 bytes. A length of 100 uses a 100-byte buffer.
                byte [] buffer = new byte [Math.Min(l, 8192)];
                int remaining = l;
                while (remaining > 0) {
                    // Only the bytes that Read returns are kept; a body that ends early fails.
                    int n = mr.Read(buffer, 0, Math.Min(remaining, buffer.Length));
                    if (n <= 0) {
                        throw new IllegalStateException("Bytes message body ends " + remaining + " bytes early");
                    }
                    stream.Write(buffer, 0, n);
                    remaining -= n;
                }
                // The position is rewound so that later reads of Stream start at the first body
                // byte.
                stream.Position = 0;
            } 
        }

        public override  sbyte Type {
            get {
                return ProxyMessage.BYTESMESSAGEIMPL;
            }
        }
        
        /**
         * For Internal use
         *
         */
        public byte [] BodyBytes{
            get {
                // ToArray copies the whole content no matter where the stream's position is.
                return this.stream.ToArray();
            }
            set {
                // Setting the property replaces the stream. Null gives an empty body. The new
                // stream's position is left at the end of what was written.
                this.stream = new MemoryStream();
                if (value != null) { 
                    this.stream.Write(value, 0, value.Length);
                } 
            }
        }

        public MemoryStream Stream{
            get{
                return this.stream;
            }
            set{
                this.stream = value;
            }
        }

        /// <summary>
        /// Clearing the body swaps in a new empty stream, so a previously obtained Stream reference
        /// keeps the old bytes.
        /// </summary>
        public override void NullBody() {
            this.stream = new MemoryStream();
        }

        /// <summary>
        /// Copy copies the header fields through ProxyMessage.Copy. The body goes through
        /// BodyBytes, which copies it with ToArray into a new stream.
        /// </summary>
        public override ProxyMessage Copy(){
            ProxyBytesMessage message = new ProxyBytesMessage();
            Copy(message);
            message.BodyBytes = this.BodyBytes;
            return message;
        }
    }
}
