/*
 * Implements a bytes message whose body lives in the stream of a ProxyBytesMessage. Values are
 * read and written as typed data through a MarshalReader and a MarshalWriter that both wrap that
 * same stream. Each write first checks that the body is writable, and each read that it is
 * read-only, using the flag kept on the proxy by the Message base. A producer writes values, then
 * calls Reset, which makes the body read-only and rewinds it so reads begin at the first byte.
 * Reaching the end of the stream surfaces as MessageEOFException, and other reader or writer
 * failures as MessageException. Whenever the proxy's stream may have changed, the reader and
 * writer are rebuilt so they wrap the current stream.
 */
using System;
using System.IO;

using BelnoRio.Messaging.Proxy;
using BelnoRio.Messaging.Transport;

namespace BelnoRio.Messaging
{
    sealed class BytesMessage : Message, IBytesMessage
    {
        /// <summary>
        /// Both wrap Proxy.Stream and so share one position. Writes move the point where the next
        /// read would start, which is why Reset rewinds before any reading.
        /// </summary>
        IMarshalReader reader;
        IMarshalWriter writer;

        /// <summary>
        /// Typed view of the base proxy. The cast assumes that the proxy created for the bytes type
        /// code, or passed in, is a ProxyBytesMessage.
        /// </summary>
        ProxyBytesMessage Proxy
        {
            get
            {
                return (ProxyBytesMessage)proxyMsg;
            }
        }

        /// <summary>
        /// Builds an empty message on a new proxy made from the bytes type code and binds the
        /// reader and writer to that proxy's stream.
        /// </summary>
        public BytesMessage() : base(ProxyMessage.CreateMessage(ProxyMessage.BYTESMESSAGEIMPL))
        {
            reader = new MarshalReader(Proxy.Stream, null);
            writer = new MarshalWriter(Proxy.Stream, null);
        }

        /// <summary>
        /// Wraps an existing proxy. Message.CreateMessage uses this when the type code is
        /// BYTESMESSAGEIMPL.
        /// </summary>
        internal BytesMessage(ProxyBytesMessage proxyMessage) : base(proxyMessage)
        {
            reader = new MarshalReader(Proxy.Stream, null);
            writer = new MarshalWriter(Proxy.Stream, null);
        }

        /// <summary>
        /// Chains to the parameterless constructor and then sets the body bytes. The reader and
        /// writer are built again afterwards so they wrap the stream the proxy exposes once
        /// BodyBytes is assigned.
        /// </summary>
        public BytesMessage(byte[] bytesContent)
            : this()
        {
            Proxy.BodyBytes = bytesContent;
            reader = new MarshalReader(Proxy.Stream, null);
            writer = new MarshalWriter(Proxy.Stream, null);
        }

        /// <summary>
        /// Message.ClearBody calls this after marking the body writable. Once the proxy drops its
        /// body, the reader and writer are recreated on whatever stream the proxy now returns.
        /// </summary>
        protected override void NullBody()
        {
            Proxy.NullBody();
            reader = new MarshalReader(Proxy.Stream, null);
            writer = new MarshalWriter(Proxy.Stream, null);
        }

        /// <summary>
        /// Total length of the body stream, whatever the current position. Reset moves the position
        /// but leaves this value unchanged.
        /// </summary>
        public long BodyLength
        {
            get
            {
                return Proxy.Stream.Length;
            }
        }

        /// <summary>
        /// Every read follows this pattern. The mode check throws MessageNotReadableException while
        /// the body is writable. EndOfStreamException becomes MessageEOFException, and any other
        /// failure is wrapped in MessageException. The EOF catch comes first because C# rejects a
        /// more specific catch placed after a general one.
        /// </summary>
        public bool ReadBoolean()
        {
            CheckReadMode();
            try
            {
                return reader.ReadBoolean();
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

        /// <summary>
        /// Returns the stored byte as signed, in the range -128 to 127.
        /// </summary>
        public sbyte ReadByte()
        {
            CheckReadMode();
            try
            {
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

        /// <summary>
        /// Reinterprets the signed byte from the reader in the default unchecked context, so -1
        /// becomes 255 and -128 becomes 128.
        /// </summary>
        public byte ReadUnsignedByte()
        {
            CheckReadMode();
            try
            {
                return (byte)reader.ReadByte();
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

        public short ReadShort()
        {
            CheckReadMode();
            try
            {
                return reader.ReadShort();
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

        /// <summary>
        /// Reads a 16-bit char and reinterprets it as unsigned, so values above 32767 stay
        /// positive; a char of 0xFFFF comes back as 65535.
        /// </summary>
        public ushort ReadUnsignedShort()
        {
            CheckReadMode();
            try
            {
                return (ushort)reader.ReadChar();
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

        public char ReadChar()
        {
            CheckReadMode();
            try
            {
                return reader.ReadChar();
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

        public int ReadInt()
        {
            CheckReadMode();
            try
            {
                return reader.ReadInt();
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

        public Int64 ReadLong()
        {
            CheckReadMode();
            try
            {
                return reader.ReadLong();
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

        public float ReadFloat()
        {
            CheckReadMode();
            try
            {
                return reader.ReadFloat();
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

        public double ReadDouble()
        {
            CheckReadMode();
            try
            {
                return reader.ReadDouble();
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

        /// <summary>
        /// The cast ties this method to the concrete MarshalReader that the constructors create.
        /// </summary>
        public string ReadUTF()
        {
            CheckReadMode();
            try
            {
                return ((MarshalReader)reader).ReadSTDJavaUTF8String();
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

        /// <summary>
        /// Returns the count the reader reports for filling the array. A null array fails on Length
        /// inside the try, so it surfaces as MessageException.
        /// </summary>
        public int ReadBytes(byte[] value)
        {
            CheckReadMode();
            try
            {
                return reader.Read(value, 0, value.Length);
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

        public int ReadBytes(byte[] value, int length)
        {
            // The length is checked before the mode check, so a bad length raises
            // IndexOutOfRangeException even on a writable message; for example, length 10 on an
            // 8-byte array is rejected.
            if (length < 0)
            {
                throw new IndexOutOfRangeException("Negative length for buffer found");
            }
            if (length > value.Length)
            {
                throw new IndexOutOfRangeException("Length to read data is larger then length of array for read");
            }
            CheckReadMode();
            try
            {
                return reader.Read(value, 0, length);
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

        /// <summary>
        /// Writes mirror the reads: the mode check throws MessageNotWriteableException on a
        /// read-only body, and any writer failure is wrapped in MessageException.
        /// </summary>
        public void WriteBoolean(bool value)
        {
            CheckWriteMode();
            try
            {
                writer.WriteBoolean(value);
            }
            catch (Exception e)
            {
                throw new MessageException("Problem writing data", e);
            }
        }

        /// <summary>
        /// Takes a signed byte only; WriteObject refuses unsigned bytes rather than converting
        /// them.
        /// </summary>
        public void WriteByte(sbyte value)
        {
            CheckWriteMode();
            try
            {
                writer.WriteByte(value);
            }
            catch (Exception e)
            {
                throw new MessageException("Problem writing data", e);
            }
        }

        public void WriteShort(Int16 value)
        {
            CheckWriteMode();
            try
            {
                writer.WriteShort(value);
            }
            catch (Exception e)
            {
                throw new MessageException("Problem writing data", e);
            }
        }

        public void WriteChar(char value)
        {
            CheckWriteMode();
            try
            {
                writer.WriteChar(value);
            }
            catch (Exception e)
            {
                throw new MessageException("Problem writing data", e);
            }
        }

        public void WriteInt(int value)
        {
            CheckWriteMode();
            try
            {
                writer.WriteInt(value);
            }
            catch (Exception e)
            {
                throw new MessageException("Problem writing data", e);
            }
        }

        public void WriteLong(long value)
        {
            CheckWriteMode();
            try
            {
                writer.WriteLong(value);
            }
            catch (Exception e)
            {
                throw new MessageException("Problem writing data", e);
            }
        }

        public void WriteFloat(float value)
        {
            CheckWriteMode();
            try
            {
                writer.WriteFloat(value);
            }
            catch (Exception e)
            {
                throw new MessageException("Problem writing data", e);
            }
        }

        public void WriteDouble(double value)
        {
            CheckWriteMode();
            try
            {
                writer.WriteDouble(value);
            }
            catch (Exception e)
            {
                throw new MessageException("Problem writing data", e);
            }
        }

        /// <summary>
        /// Counterpart of ReadUTF, using the same cast to the concrete MarshalWriter.
        /// </summary>
        public void WriteUTF(string value)
        {
            CheckWriteMode();
            try
            {
                ((MarshalWriter)writer).WriteSTDJavaUTF8String(value);
            }
            catch (Exception e)
            {
                throw new MessageException("Problem writing data", e);
            }
        }

        /// <summary>
        /// A null array fails on Length inside the try and surfaces as MessageException.
        /// </summary>
        public void WriteBytes(byte[] value)
        {
            CheckWriteMode();
            try
            {
                writer.Write(value, 0, value.Length);

            }
            catch (Exception e)
            {
                throw new MessageException("Problem writing data", e);
            }
        }

        /// <summary>
        /// Offset and length are passed to the writer without checks here, so any range error the
        /// writer raises comes back wrapped in MessageException.
        /// </summary>
        public void WriteBytes(byte[] value, int offset, int length)
        {
            CheckWriteMode();
            try
            {
                writer.Write(value, offset, length);
            }
            catch (Exception e)
            {
                throw new MessageException("Problem writing data", e);
            }

        }

        /// <summary>
        /// Dispatches on the runtime type. The int, double, long and float cases call the writer
        /// directly, so their failures are not wrapped. The remaining types go through the public
        /// Write methods and get their wrapping. byte[] is tested before sbyte and byte.
        /// </summary>
        public void WriteObject(object value)
        {
            CheckWriteMode();
            if (value is int)
            {
                writer.WriteInt((int)value);
            }
            else if (value is double)
            {
                writer.WriteDouble((double)value);
            }
            else if (value is long)
            {
                writer.WriteLong((long)value);
            }
            else if (value is float)
            {
                writer.WriteFloat((float)value);
            }
            else if (value is string)
            {
                WriteUTF((string)value);
            }
            else if (value is byte[])
            {
                WriteBytes((byte[])value);
            }
            else if (value is sbyte)
            {
                WriteByte((sbyte)value);
            }
            else if (value is byte)
            {
                // The byte methods here take sbyte, so a caller holding a byte must convert it
                // before writing.
                throw new MessageFormatException("Unsigned byte is not supported. See documentation for information on using unsigned bytes");
            }
            else if (value is Int16)
            {
                WriteShort((Int16)value);
            }
            else if (value is char)
            {
                WriteChar((char)value);
            }
            else if (value is bool)
            {
                WriteBoolean((bool)value);
            }
            else
            {
                // Any other type, such as decimal or ushort, raises MessageFormatException naming
                // the type.
                throw new MessageFormatException("Object type (" + value.GetType() + ") is not supported as standard primitive type");
            }
        }

        /// <summary>
        /// Ends the write phase. The body becomes read-only and the shared stream returns to zero,
        /// so the next read starts at the first value written. ClearBody makes the body writable
        /// again.
        /// </summary>
        public void Reset()
        {
            Proxy.BodyWritable = false;
            Proxy.Stream.Position = 0;
        }



    }
}
