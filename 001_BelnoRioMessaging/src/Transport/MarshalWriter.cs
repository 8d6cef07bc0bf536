/*
 * Writes the wire format that MarshalReader reads. Numbers go through EndianConverter.SwitchEndian
 * before BinaryWriter writes them, chars go high byte first, and strings are encoded as modified
 * UTF-8 after a length prefix. WriteMarshalable frames a nested object with its type code and a
 * back-patched body length, which needs a seekable stream.
 */
using System;
using System.IO;
using BelnoRio.Messaging.Util;


namespace BelnoRio.Messaging.Transport
{
	public sealed class MarshalWriter : BinaryWriter, IMarshalWriter {
		ITransport transport;
		
		public MarshalWriter(Stream output, ITransport transport) : base(output) {
			this.transport = transport;
		}
		public MarshalWriter(ITransport transport) : base(new MemoryStream()) {
			this.transport = transport;
		}

		public override void Write( long value) {
			base.Write( EndianConverter.SwitchEndian( value));
		}

		public override void Write( ushort value) {
			base.Write( EndianConverter.SwitchEndian( value));
		}

		public override void Write( int value) {
			base.Write( EndianConverter.SwitchEndian( value));
		}

		public override void Write( char[] chars, int index, int count) {
			for (int i = 0; i < count; i++) {
				Write( chars[index+i]);
			}
		}

		public override void Write( char[] chars) {
			Write( chars, 0, chars.Length);
		}

		public override void Write( uint value) {
			base.Write( EndianConverter.SwitchEndian( value));
		}
		/// <summary>
		/// High byte first, so 'A' (0x0041) writes 00 41.
		/// </summary>
		public override void Write( Char ch) {
			base.Write( (byte)(ch >> 8 & 0xFF ));
			base.Write( (byte)(ch & 0xFF));
		}
		public override void Write( ulong value) {
			base.Write( EndianConverter.SwitchEndian( value));
		}
		public override void Write( Int16 value) {
			base.Write( EndianConverter.SwitchEndian( value));
		}

		// Writes in java platform capable utf8
		public void WriteSTDJavaUTF8String( string text)  {
			WriteUtf8Or32( text, true);
		}

		// Write in natural length 
		public override void Write( string text)  {
			WriteUtf8Or32( text, false);
		}

		/// <summary>
		/// Counts encoded bytes the same way WriteUtf8Or32 does and stops once past 65535, so true
		/// means WriteSTDJavaUTF8String would throw for this text; for example, 22000 chars above
		/// U+07FF need 66000 bytes.
		/// </summary>
		public static bool IsLongString( string text) {
			int strlen = text.Length;
			int c;
			int utfcount = 0;
			for (int i = 0; i < strlen; i++) {
				c = text[i];
				if ((c >= 0x0001) && (c <= 0x007F)) {
					utfcount++;
				}
				else if (c > 0x07FF) {
					utfcount++;
					utfcount++;
					utfcount++;
				}
				else {
					utfcount++;
					utfcount++;
				}
				if ( utfcount > 65535) {
					return true;
				}
			}
			return false;
		}

		void WriteUtf8Or32( string text, bool isUtf8)  {
			int strlen = text.Length;
			int c ;
			int utfcount = 0;
			byte[] buffer = new byte[text.Length * 3]; // for worst case  we need 3 times
			for ( int i = 0; i < strlen; i++) {
				c = text[i];
				// The range starts at 1, so a NUL char takes the two-byte branch and becomes C0
				// 80, and the encoded text has no zero byte; each UTF-16 surrogate is encoded on
				// its own as three bytes.
				if ((c >= 0x0001) && (c <= 0x007F)) {
					buffer[utfcount++] = (byte)c;
				}
				else if (c > 0x07FF) {
					buffer[utfcount++] = (byte)(0xE0 | ((c >> 12) & 0x0F));
					buffer[utfcount++] = (byte)(0x80 | ((c >>  6) & 0x3F));
					buffer[utfcount++] = (byte)(0x80 | ((c >>  0) & 0x3F));
				}
				else {
					// Example: 'é' (0xE9) gives 0xC0 | 3 = C3 and 0x80 | 0x29 = A9.
					buffer[utfcount++] = (byte)(0xC0 | ((c >>  6) & 0x1F));
					buffer[utfcount++] = (byte)(0x80 | ((c >>  0) & 0x3F));
				}
			}
			
			if ( isUtf8) {
				if ( utfcount > 65535) {
					throw new IOException( "The UTF encoded length of the string is " + 
						utfcount + " bytes, which exceeds the maximum allowed " + 
						Int16.MaxValue + " bytes.   The supplied string was " + text.Length + 
						" characters where some characters " + 
						" encode into multiple bytes.");
				}
				// Read back through ReadUInt16 by MarshalReader.ReadSTDJavaUTF8String.
				Write( (ushort)utfcount);
			} else {
				Write( utfcount); // unlimited
			}
			// Write(byte[], int, int) is not overridden, so the encoded bytes go out as they are.
			Write( buffer, 0, utfcount);
		}

		public override void Write( Single value) {
			base.Write( EndianConverter.SwitchEndian( value));
		}
		public override void Write( Double value) {
			base.Write( EndianConverter.SwitchEndian( value));
		}

		public ITransport Transport { 
			get { return transport;   }
			set { transport = value; } }

		/// <summary>
		/// The int.MinValue placeholder is overwritten with the body size once Marshal returns, and
		/// then the position goes back to the body end; a 12-byte body yields the length 12.
		/// </summary>
		public void WriteMarshalable( IMarshalWritable mw) {
			WriteInt( mw.GetMarshalTypeCode());
	           long lengthPosition = BaseStream.Position;
			WriteInt( int.MinValue);
			long prevOffset = BaseStream.Position;
			mw.Marshal( this);
			long postOffset = BaseStream.Position;
			int len = (int)(postOffset - prevOffset);
			BaseStream.Position = lengthPosition; 
			WriteInt( len);
			BaseStream.Position = postOffset; 
		}
		
		/// <summary>
		/// Single raw bytes, since BinaryWriter's byte and sbyte writes are not overridden.
		/// </summary>
		public void WriteByte( sbyte b)			{ base.Write( b); }
		public void WriteUnsignedByte( byte b)	{ base.Write( b); }
		public new void WriteBoolean( bool b)				{ base.Write( b); }
		public void WriteShort( short s)		{ Write( s); }
		public void WriteChar( char c)							{ Write( c); }
		public void WriteInt( int i)							{ Write( i); }
		public void WriteLong( long l)	  						{ Write( l); }
		public void WriteFloat( float f)						{ Write( f); }
		public void WriteDouble( double d)						{ Write( d); }
		public new void WriteString( string s)						{ Write( s); }
	}
}
