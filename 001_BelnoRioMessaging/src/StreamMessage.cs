/*
 * Stores a stream message body as a sequence of typed entries: each write appends a one-byte type
 * code followed by the value, and each read consumes one entry, converting it to the requested
 * type where the rules allow. A single reader and writer are built over the proxy's stream, so
 * reads and writes share one position. ReadTypeCode is the common entry point for every read: it
 * checks read mode and supplies the code that picks the decoding branch. A failed conversion puts
 * the stream position back where the read began, so the caller can try again with a different
 * method. Byte arrays can be read in chunks, with the fields readingByteArray and availableBytes
 * carrying that progress from one ReadBytes call to the next.
 */
using System;
using System.IO;
using BelnoRio.Messaging.Util;
using BelnoRio.Messaging.Transport;
using BelnoRio.Messaging.Proxy;

namespace BelnoRio.Messaging
{
    internal sealed class StreamMessage : Message, IStreamMessage
    {
        /// <summary>
        /// Indexed directly by a type code to build conversion error messages, so entry order must
        /// match the constants below. Both string encodings map to "String", so messages do not
        /// show which encoding was read. A code outside 0–12 makes the lookup throw, and the
        /// catch-all handlers turn that into a MessageException.
        /// </summary>
        static readonly String[] TYPE_CODE_STRINGS = {
            "invalid type code",
            "boolean",
            "byte",
            "char",
            "double",
            "float",
            "integer",
            "long",
            "short",
            "String",
            "String",
            "byte array",
            "null object",
        };

        /// <summary>
        /// One-byte codes written before every value. Readers switch on them, so a writer and a
        /// reader must agree on each number. Zero is never written by any writer here.
        /// </summary>
        private const sbyte UNKNOWN_TYPECODE	= 0;
        private const sbyte BOOLEAN_TYPE		= 1;
        private const sbyte BYTE_TYPE			= 2;
        private const sbyte CHAR_TYPE			= 3;
        private const sbyte DOUBLE_TYPE		    = 4;
        private const sbyte FLOAT_TYPE	        = 5;
        private const sbyte INT_TYPE			= 6;
        private const sbyte LONG_TYPE			= 7;
        private const sbyte SHORT_TYPE		    = 8;
        private const sbyte STRING_UTF_TYPE	    = 9;
        private const sbyte STRING_UTF32_TYPE	= 10;
        private const sbyte BYTES_TYPE		    = 11;
        private const sbyte NULL_TYPE			= 12;

        /// <summary>
        /// Both wrap the same Proxy.Stream. A write moves the position that the next read will
        /// start from.
        /// </summary>
        private IMarshalReader reader;
        private IMarshalWriter writer;
        /// <summary>
        /// True while a byte-array entry has been only partly delivered by ReadBytes. While it is
        /// set, ReadTypeCode reports BYTES_TYPE without consuming a byte.
        /// </summary>
        private Boolean readingByteArray;
        /// <summary>
        /// Bytes of the current byte-array entry not yet handed out by ReadBytes. It only has
        /// meaning while readingByteArray is set, or just after a single-call read.
        /// </summary>
        private int availableBytes;

        internal ProxyStreamMessage Proxy
        {
            get
            {
                // Every constructor passes a proxy built for stream messages, so this cast is
                // expected to succeed.
                return (ProxyStreamMessage)base.proxyMsg;
            }
        }

        /// <summary>
        /// CreateMessage(STREAMMESSAGEIMPL) has to yield a ProxyStreamMessage, because Proxy casts to
        /// that type.
        /// </summary>
        public StreamMessage() : base(ProxyMessage.CreateMessage(ProxyMessage.STREAMMESSAGEIMPL))
        {
            // The reader and writer are bound to the stream that exists at construction. Anything
            // that swaps the body must rebuild them, as NullBody does.
            reader = new MarshalReader(Proxy.Stream, null);
            writer = new MarshalWriter(Proxy.Stream, null);
        }

        internal StreamMessage(ProxyStreamMessage proxyMessage) : base(proxyMessage)
        {
            // Wraps the stream of an existing proxy, so values already in its body can be read
            // from its current position.
            reader = new MarshalReader(Proxy.Stream, null);
            writer = new MarshalWriter(Proxy.Stream, null);
        }

        public StreamMessage(byte[] bytesContent) : this()
        {
            // Setting BodyBytes comes after this(), so the reader and writer are built again to
            // wrap Proxy.Stream as it is after the body is assigned.
            Proxy.BodyBytes = bytesContent;
            reader = new MarshalReader(Proxy.Stream, null);
            writer = new MarshalWriter(Proxy.Stream, null);
        }

        protected override void NullBody()
        {
            // Clears the proxy body, drops any partial byte-array progress so stale counts cannot
            // leak into the new body, and rebinds reader and writer to the fresh stream.
            Proxy.NullBody();
            this.readingByteArray = false;
            this.availableBytes = 0;
            this.Proxy.BodyBytes = null;
            this.reader = new MarshalReader(Proxy.Stream, null);
            this.writer = new MarshalWriter(Proxy.Stream, null);
        }

        /// <summary>
        /// Returns the code of the next entry. Every typed read calls this first, after saving its
        /// fallback position.
        /// </summary>
        private sbyte ReadTypeCode()
        {
            // Enforces read mode before any byte is consumed.
            base.CheckReadMode();

            if (this.readingByteArray)
            {
                // A partly read byte array is still current, so no code byte is consumed. The next
                // ReadBytes call continues that array from availableBytes.
                return BYTES_TYPE;
            }

            // An empty body is reported as end-of-message straight away rather than as a reader
            // failure.
            if (Proxy.Stream.Length == 0)
            {
                throw new MessageEOFException("No data found on stream for reading");
            }
            try
            {
                // The code is read as a signed byte. An unknown or negative value reaches the
                // callers' default branches.
                return reader.ReadByte();
            }
            catch (EndOfStreamException e)
            {
                throw new MessageEOFException("End of stream found", e);
            }
            catch (Exception e)
            {
                throw new MessageException("Problem reading data", e);
            }
        }

//
// Reading API
//

        public Boolean ReadBoolean()
        {
            // Saved before the code byte is consumed, so a rejected conversion can rewind to the
            // start of this entry.
            long fallbackPos = Proxy.Stream.Position;
            sbyte typecode = ReadTypeCode();
            String value;

            try
            {
                switch (typecode)
                {
                    case BOOLEAN_TYPE:
                        // Only boolean entries and strings convert to Boolean. Numeric entries
                        // fall to the default branch.
                        return reader.ReadBoolean();
                    case STRING_UTF_TYPE:
                        // Java-style UTF-8 entries are parsed as text through JMSConvert. A value
                        // that does not parse fails there.
                        value = ((MarshalReader)reader).ReadSTDJavaUTF8String();
                        return (Boolean)JMSConvert.GetConverted(value, typeof(Boolean));

                    case STRING_UTF32_TYPE:
                        value = ((MarshalReader)reader).ReadString();
                        return (Boolean)JMSConvert.GetConverted(value, typeof(Boolean));


                    default:
                        // Rewinds to before the type code, so the same entry stays available to
                        // another Read method.
                        Proxy.Stream.Position = fallbackPos;
                        throw new MessageFormatException("Type conversion from " + TYPE_CODE_STRINGS[typecode] + " to " + TYPE_CODE_STRINGS[BOOLEAN_TYPE] + " not possible");
                }
            }
            catch (EndOfStreamException e)
            {
                throw new MessageEOFException("End of stream found", e);
            }
            catch (MessageFormatException e)
            {
                // Rewinds again for format errors, so the entry is not lost.
                Proxy.Stream.Position = fallbackPos;
                throw e;
            }
            catch (Exception e)
            {
                // Any other failure, such as a type code outside the name table, is wrapped as
                // MessageException without rewinding.
                throw new MessageException("Problem reading data", e);
            }
        }

        public sbyte ReadByte()
        {
            long fallbackPos = Proxy.Stream.Position;
            sbyte typecode = ReadTypeCode();
            String value;

            try
            {
                switch (typecode)
                {
                    case BYTE_TYPE:
                        return reader.ReadByte();
                    case STRING_UTF_TYPE:
                        value = ((MarshalReader)reader).ReadSTDJavaUTF8String();
                        // The string is parsed into an sbyte by JMSConvert. For example "12" gives
                        // 12, while "300" cannot fit and fails in the conversion.
                        return (sbyte)JMSConvert.GetConverted(value, typeof(sbyte));

                    case STRING_UTF32_TYPE:
                        value = ((MarshalReader)reader).ReadString();
                        return (sbyte)JMSConvert.GetConverted(value, typeof(sbyte));

                    default:
                        Proxy.Stream.Position = fallbackPos;
                        throw new MessageFormatException("Type conversion from " + TYPE_CODE_STRINGS[typecode] + " to " + TYPE_CODE_STRINGS[BYTE_TYPE] + " not possible");
                }
            }
            catch (EndOfStreamException e)
            {
                throw new MessageEOFException("End of stream found", e);
            }
            catch (MessageFormatException e)
            {
                Proxy.Stream.Position = fallbackPos;
                throw e;
            }
            catch (FormatException e)
            {
                // Parse failures from string entries rewind like type mismatches, then are
                // rethrown unchanged.
                Proxy.Stream.Position = fallbackPos;
                throw e;
            }
            catch (Exception e)
            {
                throw new MessageException("Problem reading data", e);
            }
        }

        public Int16 ReadShort()
        {
            long fallbackPos = Proxy.Stream.Position;
            sbyte typecode = ReadTypeCode();
            String value;

            try
            {
                switch (typecode)
                {
                    // Widening only: a byte entry reads as a short, but int, long or floating
                    // entries are refused.
                    case BYTE_TYPE:
                        return reader.ReadByte();
                    case SHORT_TYPE:
                        return reader.ReadShort();
                    case STRING_UTF_TYPE:
                        value = ((MarshalReader)reader).ReadSTDJavaUTF8String();
                        return (Int16)JMSConvert.GetConverted(value, typeof(Int16));

                    case STRING_UTF32_TYPE:
                        value = ((MarshalReader)reader).ReadString();
                        return (Int16)JMSConvert.GetConverted(value, typeof(Int16));

                    default:
                        Proxy.Stream.Position = fallbackPos;
                        throw new MessageFormatException("Type conversion from " + TYPE_CODE_STRINGS[typecode] + " to " + TYPE_CODE_STRINGS[SHORT_TYPE] + " not possible");
                }
            }
            catch (EndOfStreamException e)
            {
                throw new MessageEOFException("End of stream found", e);
            }
            catch (MessageFormatException e)
            {
                Proxy.Stream.Position = fallbackPos;
                throw e;
            }
            catch (FormatException e)
            {
                Proxy.Stream.Position = fallbackPos;
                throw e;
            }
            catch (Exception e)
            {
                throw new MessageException("Problem reading data", e);
            }
        }

        public Char ReadChar()
        {
            long fallbackPos = Proxy.Stream.Position;
            sbyte typecode = ReadTypeCode();

            try
            {
                switch (typecode)
                {
                    case CHAR_TYPE:
                        // Only char entries qualify. Strings are not converted to char.
                        return reader.ReadChar();

                    // A null entry cannot become a char. The NullReferenceException thrown here is
                    // caught by the catch-all below and surfaces as a MessageException after the
                    // rewind.
                    case NULL_TYPE:
                        Proxy.Stream.Position = fallbackPos;
                        throw new NullReferenceException();

                    default:
                        Proxy.Stream.Position = fallbackPos;
                        throw new MessageFormatException("Type conversion from " + TYPE_CODE_STRINGS[typecode] + " to " + TYPE_CODE_STRINGS[CHAR_TYPE] + " not possible");
                }
            }
            catch (EndOfStreamException e)
            {
                throw new MessageEOFException("End of stream found", e);
            }
            catch (MessageFormatException e)
            {
                Proxy.Stream.Position = fallbackPos;
                throw e; 
            }
            catch (Exception e)
            {
                throw new MessageException("Problem reading data", e);
            }
        }

        public Int32 ReadInt()
        {
            long fallbackPos = Proxy.Stream.Position;
            sbyte typecode = ReadTypeCode();
            String value;

            try
            {
                switch (typecode)
                {
                    // Accepts byte, short and int entries, each widened to Int32. For example a
                    // SHORT_TYPE entry holding -5 returns -5.
                    case BYTE_TYPE:
                        return reader.ReadByte();
                    case SHORT_TYPE:
                        return reader.ReadShort();
                    case INT_TYPE:
                        return reader.ReadInt();
                    case STRING_UTF_TYPE:
                        value = ((MarshalReader)reader).ReadSTDJavaUTF8String();
                        return (Int32)JMSConvert.GetConverted(value, typeof(Int32));

                    case STRING_UTF32_TYPE:
                        value = ((MarshalReader)reader).ReadString();
                        return (Int32)JMSConvert.GetConverted(value, typeof(Int32));

                    default:
                        // The rewind happens here, before the throw, so the entry stays readable
                        // after a type mismatch.
                        Proxy.Stream.Position = fallbackPos;
                        throw new MessageFormatException("Type conversion from " + TYPE_CODE_STRINGS[typecode] + " to " + TYPE_CODE_STRINGS[INT_TYPE] + " not possible");
                }
            }
            catch (EndOfStreamException e)
            {
                throw new MessageEOFException("End of stream found", e);
            }
            catch (MessageFormatException e)
            {
                throw e;
            }
            catch (FormatException e)
            {
                Proxy.Stream.Position = fallbackPos;
                throw e;
            }
            catch (Exception e)
            {
                throw new MessageException("Problem reading data", e);
            }
        }

        public Int64 ReadLong()
        {
            long fallbackPos = Proxy.Stream.Position;
            sbyte typecode = ReadTypeCode();
            String value;

            try
            {
                switch (typecode)
                {
                    // Any integer width up to long is accepted and widened. Case order does not
                    // matter because each code is distinct.
                    case BYTE_TYPE:
                        return reader.ReadByte();
                    case INT_TYPE:
                        return reader.ReadInt();
                    case LONG_TYPE:
                        return reader.ReadLong();
                    case SHORT_TYPE:
                        return reader.ReadShort();
                    case STRING_UTF_TYPE:
                        value = ((MarshalReader)reader).ReadSTDJavaUTF8String();
                        return (Int64)JMSConvert.GetConverted(value, typeof(Int64));

                    case STRING_UTF32_TYPE:
                        value = ((MarshalReader)reader).ReadString();
                        return (Int64)JMSConvert.GetConverted(value, typeof(Int64));

                    default:
                        Proxy.Stream.Position = fallbackPos;
                        throw new MessageFormatException("Type conversion from " + TYPE_CODE_STRINGS[typecode] + " to " + TYPE_CODE_STRINGS[LONG_TYPE] + " not possible");
                }
            }
            catch (EndOfStreamException e)
            {
                throw new MessageEOFException("End of stream found", e);
            }
            catch (MessageFormatException e)
            {
                Proxy.Stream.Position = fallbackPos;
                throw e;
            }
            catch (FormatException e)
            {
                Proxy.Stream.Position = fallbackPos;
                throw e;
            }
            catch (Exception e)
            {
                throw new MessageException("Problem reading data", e);
            }
        }

        public float ReadFloat()
        {
            long fallbackPos = Proxy.Stream.Position;
            sbyte typecode = ReadTypeCode();
            String value;

            try
            {
                switch (typecode)
                {
                    // Only float entries and strings are accepted. A double entry is refused,
                    // because narrowing it could lose precision.
                    case FLOAT_TYPE:
                        return reader.ReadFloat();
                    case STRING_UTF_TYPE:
                        value = ((MarshalReader)reader).ReadSTDJavaUTF8String();
                        return (float)JMSConvert.GetConverted(value, typeof(float));

                    case STRING_UTF32_TYPE:
                        value = ((MarshalReader)reader).ReadString();
                        return (float)JMSConvert.GetConverted(value, typeof(float));

                    default:
                        Proxy.Stream.Position = fallbackPos;
                        throw new MessageFormatException("Type conversion from " + TYPE_CODE_STRINGS[typecode] + " to " + TYPE_CODE_STRINGS[FLOAT_TYPE] + " not possible");
                }
            }
            catch (EndOfStreamException e)
            {
                throw new MessageEOFException("End of stream found", e);
            }
            catch (MessageFormatException e)
            {
                Proxy.Stream.Position = fallbackPos;
                throw e;
            }
            catch (FormatException e)
            {
                Proxy.Stream.Position = fallbackPos;
                throw e;
            }
            catch (Exception e)
            {
                throw new MessageException("Problem reading data", e);
            }
        }

        public double ReadDouble()
        {
            long fallbackPos = Proxy.Stream.Position;
            sbyte typecode = ReadTypeCode();
            String value;

            try
            {
                switch (typecode)
                {
                    case DOUBLE_TYPE:
                        return reader.ReadDouble();
                    // A float entry is widened to double, so both floating widths are readable as
                    // double.
                    case FLOAT_TYPE:
                        return reader.ReadFloat();
                    case STRING_UTF_TYPE:
                        value = ((MarshalReader)reader).ReadSTDJavaUTF8String();
                        return (double)JMSConvert.GetConverted(value, typeof(double));

                    case STRING_UTF32_TYPE:
                        value = ((MarshalReader)reader).ReadString();
                        return (double)JMSConvert.GetConverted(value, typeof(double));

                    default:
                        Proxy.Stream.Position = fallbackPos;
                        throw new MessageFormatException("Type conversion from " + TYPE_CODE_STRINGS[typecode] + " to " + TYPE_CODE_STRINGS[DOUBLE_TYPE] + " not possible");
                }
            }
            catch (EndOfStreamException e)
            {
                throw new MessageEOFException("End of stream found", e);
            }
            catch (MessageFormatException e)
            {
                Proxy.Stream.Position = fallbackPos;
                throw e;
            }
            catch (FormatException e)
            {
                Proxy.Stream.Position = fallbackPos;
                throw e;
            }
            catch (Exception e)
            {
                throw new MessageException("Problem reading data", e);
            }
        }

        /// <summary>
        /// Every primitive entry and both string encodings can be read as a string. Byte arrays and
        /// unknown codes are refused.
        /// </summary>
        public String ReadString()
        {
            long fallbackPos = Proxy.Stream.Position;
            sbyte typecode = ReadTypeCode();

            try
            {
                switch (typecode)
                {
                    case BOOLEAN_TYPE:
                        // The primitive is read in its stored width first, then turned into text
                        // by JMSConvert.
                        return (string)JMSConvert.GetConverted(reader.ReadBoolean(), typeof(string));
                    case BYTE_TYPE:
                        return (string)JMSConvert.GetConverted(reader.ReadByte(), typeof(string));
                    case CHAR_TYPE:
                        return (string)JMSConvert.GetConverted(reader.ReadChar(), typeof(string));
                    case DOUBLE_TYPE:
                        return (string)JMSConvert.GetConverted(reader.ReadDouble(), typeof(string));
                    case FLOAT_TYPE:
                        return (string)JMSConvert.GetConverted(reader.ReadFloat(), typeof(string));
                    case INT_TYPE:
                        return (string)JMSConvert.GetConverted(reader.ReadInt(), typeof(string));
                    case LONG_TYPE:
                        return (string)JMSConvert.GetConverted(reader.ReadLong(), typeof(string));
                    case SHORT_TYPE:
                        return (string)JMSConvert.GetConverted(reader.ReadShort(), typeof(string));
                    case STRING_UTF_TYPE:
                        return ((MarshalReader)reader).ReadSTDJavaUTF8String();
                    case STRING_UTF32_TYPE:
                        return ((MarshalReader)reader).ReadString();
                    case NULL_TYPE:
                        // A null entry gives null rather than an error, unlike the numeric reads.
                        return null;

                    default:
                        Proxy.Stream.Position = fallbackPos;
                        // The message names the target as "String" through the UTF-8 string entry
                        // of the table.
                        throw new MessageFormatException("Type conversion from " + TYPE_CODE_STRINGS[typecode] + " to " + TYPE_CODE_STRINGS[STRING_UTF_TYPE] + " not possible");
                }
            }
            catch (EndOfStreamException e)
            {
                throw new MessageEOFException("End of stream found", e);
            }
            catch (MessageFormatException e)
            {
                Proxy.Stream.Position = fallbackPos;
                throw e;
            }
            catch (Exception e)
            {
                throw new MessageException("Problem reading data", e);
            }
        }

        /// <summary>
        /// Reads a byte-array entry in pieces sized by the caller's buffer. Returns the count
        /// copied, or -1 for a null entry or once a chunked array is used up.
        /// </summary>
        public int ReadBytes(byte[] value)
        {
            // Captured before the null check, and the check throws before anything is consumed, so
            // a null buffer leaves the stream untouched.
            long fallbackPos = Proxy.Stream.Position;
            int result;
            if (value == null)
            {
                throw new ArgumentNullException("value", "byte[] where bytes are to be read is found null");
            }
            sbyte typecode = ReadTypeCode();

            try
            {
                switch (typecode)
                {
                    case BYTES_TYPE:
                        // Start of a new array: the length prefix is read here and kept in
                        // availableBytes across calls.
                        if (!this.readingByteArray)
                        {
                            this.availableBytes = reader.ReadInt();
                            // The buffer can hold the whole remainder, so all of it is read at
                            // once. Chunk mode is not entered, and availableBytes ends as the
                            // number of bytes read.
                            if (value.Length > this.availableBytes)
                            {
                                result = reader.Read(value, 0, this.availableBytes);
                                this.readingByteArray = false;
                                this.availableBytes = result;
                            }
                            else
                            {
                                // The array is at least as long as the buffer. For example, for a
                                // 10-byte array and a 4-byte buffer, availableBytes goes 10→6 and
                                // chunk mode starts.
                                this.availableBytes -= value.Length;
                                if (this.availableBytes > 0)
                                {
                                    this.readingByteArray = true;
                                }

                                // An empty buffer copies nothing and returns 0. If the array is
                                // not empty, chunk mode still starts with availableBytes
                                // unchanged.
                                if (value.Length == 0)
                                {
                                    result = value.Length;
                                }
                                else
                                {
                                    // If the array is exactly the buffer's length, availableBytes
                                    // is now 0 and chunk mode was not entered. The next call
                                    // therefore reads the following entry's type code instead of
                                    // returning -1.
                                    result = reader.Read(value, 0, value.Length);
                                }
                            }
                        }
                        else if (this.availableBytes == 0)
                        {
                            // A chunked array has been fully delivered. This call reports -1 and
                            // leaves chunk mode, so the next read consumes a real type code.
                            this.readingByteArray = false;
                            result = -1;
                        }
                        else
                        {
                            if (value.Length == 0)
                            {
                                result = value.Length;
                            }
                            else if (value.Length > this.availableBytes)
                            {
                                // Final chunk: only the remaining bytes are copied. Continuing the
                                // example, the third call copies 2 bytes into the 4-byte buffer
                                // and returns 2.
                                result = reader.Read(value, 0, this.availableBytes);
                                this.availableBytes = 0;
                                this.readingByteArray = false;
                            }
                            else
                            {
                                result = reader.Read(value, 0, value.Length);
                                // Middle chunk: the second call in the example copies 4 and leaves
                                // 2 available. If this reaches exactly 0, chunk mode ends here,
                                // with no separate -1 call.
                                this.availableBytes -= result;
                                if (this.availableBytes == 0)
                                {
                                    this.readingByteArray = false;
                                }
                            }
                        }

                        break;
                    case NULL_TYPE:
                        // Null entries report -1, the same value that marks the end of a chunked
                        // array.
                        result = -1;
                        break;
                    default:
                        Proxy.Stream.Position = fallbackPos;
                        throw new MessageFormatException("Type conversion from " + TYPE_CODE_STRINGS[typecode] + " to " + TYPE_CODE_STRINGS[BYTES_TYPE] + " not possible");
                }
            }
            catch (EndOfStreamException e)
            {
                throw new MessageEOFException("End of stream found", e);
            }
            catch (MessageFormatException e)
            {
                Proxy.Stream.Position = fallbackPos;
                throw e;
            }
            catch (Exception e)
            {
                throw new MessageException("Problem reading data", e);
            }

            return result;
        }

        public Object ReadObject()
        {
            // Returns each entry in its stored type, boxed, with no conversion. A byte array is
            // read whole in a single call.
            long fallbackPos = Proxy.Stream.Position;
            sbyte typecode = ReadTypeCode();
            int size;
            byte[] bytes;
            int noOfBytesRead;

            try
            {
                switch (typecode)
                {
                    case BOOLEAN_TYPE:
                        return reader.ReadBoolean();
                    case BYTE_TYPE:
                        return reader.ReadByte();
                    case CHAR_TYPE:
                        return reader.ReadChar();
                    case DOUBLE_TYPE:
                        return reader.ReadDouble();
                    case FLOAT_TYPE:
                        return reader.ReadFloat();
                    case INT_TYPE:
                        return reader.ReadInt();
                    case LONG_TYPE:
                        return reader.ReadLong();
                    case SHORT_TYPE:
                        return reader.ReadShort();
                    case STRING_UTF_TYPE:
                        return ((MarshalReader)reader).ReadSTDJavaUTF8String();
                    case STRING_UTF32_TYPE:
                        return ((MarshalReader)reader).ReadString();
                    case BYTES_TYPE:
                        size = reader.ReadInt();
                        // The declared size is checked against the bytes left in the stream before
                        // allocating. A negative or too-large prefix becomes an end-of-message
                        // error, not a huge allocation.
                        long remaining = Proxy.Stream.Length - Proxy.Stream.Position;
                        if (size < 0 || size > remaining)
                        {
                            throw new EndOfStreamException("Expected no of bytes=" + size + ", Actual no of bytes available=" + remaining);
                        }
                        bytes = new byte[size];
                        noOfBytesRead = reader.Read(bytes, 0, size);
                        // The count read is checked again, so a short read is also reported as
                        // end-of-message.
                        if (noOfBytesRead != size)
                        {
                            throw new EndOfStreamException("Expected no of bytes=" + size + ", Actual no of bytes available=" + noOfBytesRead);
                        }
                        return bytes;
                    case NULL_TYPE:
                        return null;

                    default:
                        // An unrecognised code throws here without rewinding. The catch-all below
                        // wraps it in a further MessageException.
                        throw new MessageException("Unsupported data type code found");
                }
            }
            catch (EndOfStreamException e)
            {
                throw new MessageEOFException("End of stream found", e);
            }
            catch (MessageFormatException e)
            {
                Proxy.Stream.Position = fallbackPos;
                throw e;
            }
            catch (FormatException e)
            {
                Proxy.Stream.Position = fallbackPos;
                throw e;
            }
            catch (Exception e)
            {
                throw new MessageException("Problem reading data", e);
            }
        }

//
// Writing API
//

        public void WriteBoolean(Boolean value)
        {
            // Every write checks write mode first, then appends the code byte and the value. The
            // entry is built in that fixed order, which the readers expect.
            base.CheckWriteMode();

            try
            {
                // Booleans, like every other type, take a code byte followed by the value written
                // through the writer.
                writer.WriteByte(BOOLEAN_TYPE);
                writer.WriteBoolean(value);
            }
            catch (Exception e)
            {
                throw new MessageException("Problem writing data", e);
            }
        }

        public void WriteByte(sbyte value)
        {
            base.CheckWriteMode();

            try
            {
                // The sbyte is written after its code. ReadShort, ReadInt and ReadLong can all
                // widen it back.
                writer.WriteByte(BYTE_TYPE);
                writer.WriteByte(value);
            }
            catch (Exception e)
            {
                throw new MessageException("Problem writing data", e);
            }
        }

        public void WriteShort(short value)
        {
            base.CheckWriteMode();

            try
            {
                // Stored as SHORT_TYPE, so ReadShort, ReadInt and ReadLong accept it.
                writer.WriteByte(SHORT_TYPE);
                writer.WriteShort(value);
            }
            catch (Exception e)
            {
                throw new MessageException("Problem writing data", e);
            }
        }

        public void WriteChar(char value)
        {
            base.CheckWriteMode();

            try
            {
                // A char entry can be read back only by ReadChar, ReadString or ReadObject.
                writer.WriteByte(CHAR_TYPE);
                writer.WriteChar(value);
            }
            catch (Exception e)
            {
                throw new MessageException("Problem writing data", e);
            }
        }

        public void WriteInt(int value)
        {
            base.CheckWriteMode();

            try
            {
                // Stored as INT_TYPE. ReadShort refuses it, while ReadInt and ReadLong accept it.
                writer.WriteByte(INT_TYPE);
                writer.WriteInt(value);
            }
            catch (Exception e)
            {
                throw new MessageException("Problem writing data", e);
            }
        }

        public void WriteLong(Int64 value)
        {
            base.CheckWriteMode();

            try
            {
                // Long entries can be read back only as long, string or object.
                writer.WriteByte(LONG_TYPE);
                writer.WriteLong(value);
            }
            catch (Exception e)
            {
                throw new MessageException("Problem writing data", e);
            }
        }

        public void WriteFloat(float value)
        {
            base.CheckWriteMode();

            try
            {
                // Float entries can be read back as float or double.
                writer.WriteByte(FLOAT_TYPE);
                writer.WriteFloat(value);
            }
            catch (Exception e)
            {
                throw new MessageException("Problem writing data", e);
            }
        }

        public void WriteDouble(double value)
        {
            base.CheckWriteMode();

            try
            {
                // Double entries cannot be read back with ReadFloat.
                writer.WriteByte(DOUBLE_TYPE);
                writer.WriteDouble(value);
            }
            catch (Exception e)
            {
                throw new MessageException("Problem writing data", e);
            }
        }

        public void WriteString(String value)
        {
            base.CheckWriteMode();

            try
            {
                // MarshalWriter.IsLongString chooses the encoding. Long strings use the
                // STRING_UTF32_TYPE code, and others use Java-style UTF-8. Readers handle both
                // codes alike.
                if (MarshalWriter.IsLongString(value))
                {
                    writer.WriteByte(STRING_UTF32_TYPE);
                    ((MarshalWriter)writer).WriteString(value);
                }
                else
                {
                    writer.WriteByte(STRING_UTF_TYPE);
                    ((MarshalWriter)writer).WriteSTDJavaUTF8String(value);
                }
            }
            catch (Exception e)
            {
                throw new MessageException("Problem writing data", e);
            }
        }

        public void WriteBytes(byte[] value)
        {
            base.CheckWriteMode();

            try
            {
                // Layout is code, 4-byte length, then raw bytes. ReadBytes and ReadObject depend
                // on that length prefix to know where the entry ends.
                writer.WriteByte(BYTES_TYPE);
                // A null array fails when its Length is read, and the catch below reports it as a
                // MessageException.
                writer.WriteInt(value.Length);
                writer.Write(value, 0, value.Length);
            }
            catch (Exception e)
            {
                throw new MessageException("Problem writing data", e);
            }

        }

        public void WriteBytes(byte[] value, int offset, int length)
        {
            base.CheckWriteMode();

            try
            {
                writer.WriteByte(BYTES_TYPE);
                // The prefix records only the slice length, so only that range of the source array
                // becomes the entry.
                writer.WriteInt(length);
                writer.Write(value, offset, length);
            }
            catch (Exception e)
            {
                throw new MessageException("Problem writing data", e);
            }
        }

        /// <summary>
        /// Dispatches on the runtime type to the matching typed writer, so an object written here
        /// reads back the same as one written through that writer.
        /// </summary>
        public void WriteObject(Object value)
        {
            base.CheckWriteMode();

            if (value == null)
            {
                // A null value becomes a NULL_TYPE entry, which ReadString and ReadObject return
                // as null and ReadBytes reports as -1.
                writer.WriteByte(NULL_TYPE);
            }
            else if (value is Boolean)
            {
                WriteBoolean((Boolean)value);
            }
            else if (value is sbyte)
            {
                WriteByte((sbyte)value);
            }
            else if (value is byte)
            {
                // Unsigned bytes have no type code and are refused, not converted to sbyte.
                throw new MessageFormatException("Unsigned byte is not supported. See documentation for information on using unsigned bytes");
            }
            else if (value is Int16)
            {
                WriteShort((Int16)value);
            }
            else if (value is Char)
            {
                WriteChar((Char)value);
            }
            else if (value is Int32)
            {
                WriteInt((Int32)value);
            }
            else if (value is Int64)
            {
                WriteLong((Int64)value);
            }
            else if (value is float)
            {
                WriteFloat((float)value);
            }
            else if (value is double)
            {
                WriteDouble((double)value);
            }
            else if (value is String)
            {
                WriteString((String)value);
            }
            else if (value is byte[])
            {
                WriteBytes((byte[])value);
            }
            else
            {
                // Any other type is refused with a MessageFormatException that names the runtime
                // type.
                throw new MessageFormatException("Object type (" + value.GetType() + ") is not supported as standard primitive type");
            }
        }

        /// <summary>
        /// Ends writing and rewinds to the first entry, so the body is read from the start; a
        /// byte-array entry left partly read is closed.
        /// </summary>
        public void Reset()
        {
            // Leaves write mode, so later writes are rejected by CheckWriteMode and reading starts
            // from the first entry.
            Proxy.BodyWritable = false;
            Proxy.Stream.Position = 0;
            // Clearing chunk state means the first read after a reset consumes a real type code,
            // not leftover array bytes.
            this.readingByteArray = false;
            this.availableBytes = 0;
        }
	}
}
