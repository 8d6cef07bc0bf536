/*
 * Reads the wire format that MarshalWriter produces. Multi-byte numbers pass BinaryReader's
 * results through EndianConverter.SwitchEndian, chars are read high byte first, and strings carry
 * a length prefix followed by modified UTF-8 bytes. Nested marshalled objects are decoded by type
 * code through the attached transport, and all methods share the wrapped stream's position.
 */
using System;
using System.IO;
using BelnoRio.Messaging.Util;


namespace BelnoRio.Messaging.Transport
{
	public sealed class MarshalReader : BinaryReader, IMarshalReader {
		ITransport transport;
		IMarshalReadableFactory mrFactory;

		public MarshalReader( Stream input, ITransport transport)
			: base(input)
		{
			this.transport = transport;
		}
		public MarshalReader(ITransport transport) : base(new MemoryStream())
		{
			this.transport = transport;
		}

		/// <summary>
		/// Takes two bytes per char, high byte first; near the end of the stream fewer bytes come
		/// back and rc counts only whole pairs, so a lone last byte yields no char.
		/// </summary>
		public override int Read( char[] buffer, int index, int count) {
			byte[] bytes = base.ReadBytes( count * 2);
			int rc = bytes.Length / 2;
			for (int i = 0; i < rc; i++) {
				buffer[index+i] = (char) (bytes[2*i] << 8 | bytes[2*i+1]);
			}
			return rc;
		}
		
		/// <summary>
		/// Trims the array to the chars actually read.
		/// </summary>
		public override char[] ReadChars( int count) {
			char[] buffer = new char[count];
			Array.Resize( ref buffer, Read( buffer, 0, count));
	 		return buffer;
		}
		public override short ReadInt16() {
			return EndianConverter.SwitchEndian(base.ReadInt16());
		}
		public override Char ReadChar() {
			return (char) ( base.ReadByte() << 8 | base.ReadByte());
		}
		public override long ReadInt64() {
			return EndianConverter.SwitchEndian(base.ReadInt64());
		}
		public override ulong ReadUInt64() {
			return EndianConverter.SwitchEndian(base.ReadUInt64());
		}
		public override uint ReadUInt32() {
			return EndianConverter.SwitchEndian(base.ReadUInt32());
		}
		public override ushort ReadUInt16() {
			return EndianConverter.SwitchEndian(base.ReadUInt16());
		}
		public override int ReadInt32() {
			return EndianConverter.SwitchEndian(base.ReadInt32());
		}

		public string ReadSTDJavaUTF8String() {
			return ReadUtf8Or32( true);
		}

		public override String ReadString() {
			return ReadUtf8Or32( false);
		}


		/// <summary>
		/// The Java form has a 2-byte unsigned length (0..65535), the other a 4-byte signed one; a
		/// negative length is a format error.
		/// </summary>
		String ReadUtf8Or32( bool isUtf8) {
			int length;
			if ( isUtf8) {
				length = ReadUInt16();
			}
			else {
				length = ReadInt();
			}
			if ( length < 0) {
				throw CreateDataFormatException(); 
			}
			byte[] bytearr = new byte[length];
			int phyLength = 0;
			// Read may return fewer bytes than asked, so this loops until the whole body is in; a
			// zero return means the stream ended early.
			while( phyLength < length) {
				int nphyLength = Read( bytearr, phyLength, length - phyLength);
				if ( nphyLength == 0) {
					throw new EndOfStreamException("premature end of stream");
				}
				phyLength += nphyLength;
			}
			int c, c2, c3;
			int index = 0, bytearrindex = 0, charindex = 0;
			// Sized to length because every char takes at least one byte.
			char[] chararr = new char[length];
			while (index < length) {
				c = bytearr[bytearrindex+index] & 0xFF;
				switch (c >> 4) {
					case 0: case 1: case 2: case 3:	case 4: case 5:	case 6:	case 7:
						/* 0xxxxxxx*/
						index++;
						chararr[charindex++] = (char)c;
						break;
					// Example: C3 A9 gives (0x03 << 6) | 0x29 = 0xE9, 'é'; the index check rejects
					// a sequence cut off by the end of the data, and the mask check rejects a
					// missing 10xxxxxx byte.
					case 12: case 13:
						/* 110x xxxx   10xx xxxx*/
						index += 2;
						if (index > length)
							throw CreateDataFormatException();
						c2 = bytearr[bytearrindex+index-1];
						if ((c2 & 0xC0) != 0x80)
							throw CreateDataFormatException();
						chararr[charindex++] = (char)(((c & 0x1F) << 6) | (c2 & 0x3F));
					break;
					case 14:
						/* 1110 xxxx  10xx xxxx  10xx xxxx */
						index += 3;
						if (index > length)
							throw CreateDataFormatException();
						c2 = bytearr[bytearrindex+index-2];
						c3 = bytearr[bytearrindex+index-1];
						if (((c2 & 0xC0) != 0x80) || ((c3 & 0xC0) != 0x80))
							throw CreateDataFormatException();
						chararr[charindex++] = (char)(((c & 0x0F) << 12) | ((c2 & 0x3F) << 6) | ((c3 & 0x3F) << 0));
						break;
					// Stray continuation bytes and 4-byte lead bytes are rejected, so only chars
					// up to U+FFFF decode.
					default:
						/* 10xx xxxx,  1111 xxxx */
						throw CreateDataFormatException();
	              }
			}
			// The number of chars produced may be less than utflen
			return new String(chararr, 0, charindex);

		}
		public override Single ReadSingle() {
			return EndianConverter.SwitchEndian(base.ReadSingle());
		}
		public override Double ReadDouble() {
			return EndianConverter.SwitchEndian(base.ReadDouble());
		}

		static Exception CreateDataFormatException() {
			return new IOException("Data format error!");
		}

		public ITransport Transport { 
			get { return transport;  }
			set { transport = value; } }

		/// <summary>
		/// Needs Transport set and a seekable stream for Length; if the object reads less than its
		/// declared length, the position jumps to the body end so the next value lines up.
		/// </summary>
		public IMarshalReadable ReadMarshalable() {
			int typeCode = ReadInt32();
			int len = ReadInt32();
			long pos = BaseStream.Position + len;
			int availableLen = (int)(BaseStream.Length - BaseStream.Position);
			if (len > availableLen) {
				throw new IOException("EOF detected. " + 
					"Stream does not have enough bytes for reading entire MarshalReadable object" +
					"(Marshal type code=" + typeCode + ")");
			}
			IMarshalReadable mr = transport.CreateMarshalReadable( typeCode);
			mr.Unmarshal(this);

			if (BaseStream.Position < pos) {
				BaseStream.Position = pos;
			}
			return mr;
		}

		/// <summary>
		/// Replaces BinaryReader's char read with a single byte, 0..255; at end of stream
		/// BinaryReader.ReadByte throws EndOfStreamException instead of returning -1.
		/// </summary>
		public override int Read() { 
			return base.ReadByte() ; }
		/// <summary>
		/// Hides BinaryReader.ReadByte, so through a MarshalReader reference a byte 0xFF comes back
		/// as -1.
		/// </summary>
		public sbyte ReadByte() { 
			return base.ReadSByte();
		}
		public short ReadShort() {
			return ReadInt16();
		}

		public int ReadInt() { 
			return ReadInt32();
		}
		public long ReadLong() {
			return ReadInt64(); 
		}
		public float ReadFloat()	{
			return ReadSingle(); }
		/// <summary>
		/// Returns the raw encoded bytes without decoding; a negative length gives an empty array.
		/// </summary>
		public byte[] ReadStringAsBytes() {
			int length = ReadInt();
			if ( length > -1) {
				byte[] bytearr = new byte[length];
					int phyLength = 0;
				while( phyLength < length) {
					int nphyLength = Read( bytearr, phyLength, length - phyLength);
					if ( nphyLength == 0) {
						throw new IOException("premature end of stream");
					}
					phyLength += nphyLength;
				}
				return bytearr;
			}
			else {
				return new byte[0];
			}
		}

		/// <summary>
		/// Same as ReadStringAsBytes but with the 2-byte length of the Java form.
		/// </summary>
		public byte[] ReadSTDJavaUTF8StringAsBytes() {
			int length = ReadUInt16();
			if ( length > -1) {
				byte[] bytearr = new byte[length];
				int phyLength = 0;
				while( phyLength < length) {
					int nphyLength = Read( bytearr, phyLength, length - phyLength);
					if ( nphyLength == 0) {
						throw new IOException("premature end of stream");
					}
					phyLength += nphyLength;
				}
				return bytearr;
			}
			else {
				return new byte[0];
			}
		}

		/// <summary>
		/// Also closes the wrapped stream.
		/// </summary>
		public void InternalClose() {
			Close();
		}
	}
}
