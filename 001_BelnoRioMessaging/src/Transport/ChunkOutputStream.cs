/*
 * Builds an outgoing frame in a growable MemoryStream, writing typed values through a
 * MarshalWriter and back-patching each nested object's length. Instances come from alloc, can be
 * chained through Next, and are handed to a transport plugin that repositions inside the buffer,
 * reads its length and copies its bytes out.
 */
using System;
using System.IO;

namespace BelnoRio.Messaging.Transport

{
	public class ChunkOutputStream : IMarshalWriter{
		internal ChunkOutputStream next;
		ITransport transport;
		MemoryStream memStream;
		MarshalWriter beOutput;

		internal ChunkOutputStream Next{
			get{
				return next;
			}
			set{
				next = value;
			}
		}

		public ITransport Transport
		{
			get {
				return transport;
			}
		}

		internal IMarshalWriter MarshalWriter
		{
			get {
				return beOutput;
			}
		}

		ChunkOutputStream()
		{
			memStream = new MemoryStream();
			beOutput = new MarshalWriter(memStream, null);
		}

		internal static ChunkOutputStream alloc() {
			return new ChunkOutputStream();
		}

		internal static ChunkOutputStream alloc( ITransport t) {
			ChunkOutputStream cos = alloc();
			cos.transport = t;
			return cos;
		}

		internal MemoryStream OutMemStream {
			get {
				return memStream;
			}
		}

		internal void Reset() {
			memStream.Position = 0;
		}

		/// <summary>
		/// Moving past the end is allowed; MemoryStream pads the gap with zeros on the next write.
		/// </summary>
		internal void  Reposition(int pos) {
			memStream.Position = pos;
		}

		internal void  Skip(int amt) {
			memStream.Seek(amt, SeekOrigin.Current);
		}

		/// <summary>
		/// Returns the total bytes in the stream, header space included, whatever the current
		/// position.
		/// </summary>
		public long Size(){
			return  (int)memStream.Length;
		}

		/// <summary>
		/// Writes the type code, a placeholder length, then the body, and overwrites the
		/// placeholder once the body size is known; a 12-byte body puts the int 12 right after the
		/// code. The position returns to the body end so writing can go on.
		/// </summary>
		public void WriteMarshalable(IMarshalWritable mw) {
			WriteInt( mw.GetMarshalTypeCode());
			long lengthPosition = memStream.Position;
			WriteInt( int.MinValue);
			long prevOffset = memStream.Position;
			mw.Marshal(this);
			long postOffset = memStream.Position;
			int len = (int)(postOffset - prevOffset);
			memStream.Position = lengthPosition;
			WriteInt( len);

			memStream.Position = postOffset;

		}

		public void WriteByte(sbyte b)		{ beOutput.WriteByte(b); }

		public void WriteUnsignedByte(byte b)	{ ((BinaryWriter)beOutput).Write(b); }

		/// <summary>
		/// Keeps only the low 8 bits, so 0x1FF writes 0xFF.
		/// </summary>
		public void WriteUnsignedByte( int b)	{ 
			beOutput.WriteUnsignedByte((byte)( b & 0xff));
		}
		public void Write(byte[] b, int off, int len)		{ beOutput.Write( b, off, len); }

		public void WriteBoolean(bool data)		{ beOutput.WriteBoolean(data); }
		public void WriteShort(short data)		{ beOutput.WriteShort(data); }
		public void WriteChar(char data)		{ beOutput.WriteChar(data); }
		public void WriteInt(int data)			{ beOutput.WriteInt(data); }
		public void WriteLong(long data)		{ beOutput.WriteLong(data); }
		public void WriteFloat(float data)		{ beOutput.WriteFloat(data); }
		public void WriteDouble(double data)	{ beOutput.WriteDouble(data); }
		public void WriteString(String str)		{ beOutput.WriteString(str); }
		public void WriteUTFString(String str)	{ beOutput.WriteSTDJavaUTF8String(str); }
		public void InternalClose() {
			beOutput.Close();
		}

		/// <summary>
		/// Copies only up to the current position, so the position must sit at the frame end.
		/// </summary>
		internal void CopyTo(Stream stm) {
			stm.Write(
				memStream.GetBuffer(), 0, (int)memStream.Position);
			stm.Flush();
		}
	}
}
