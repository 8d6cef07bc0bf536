/*
 * Wraps one received frame's fixed-size byte array in a MemoryStream and reads typed values from
 * it through a MarshalReader, so callers can move around inside the frame and decode nested
 * marshalled objects. Instances come only from alloc, which attaches the transport that
 * ReadMarshalable later uses to turn type codes into objects. Every read method, and Reset,
 * Reposition and Skip, share the one stream position.
 */
using System;
using System.IO;

namespace BelnoRio.Messaging.Transport

{
	public class ChunkInputStream : IMarshalReader{
		ITransport transport;
		byte[] memBuf;
		MemoryStream memStream;
		MarshalReader beInput;
		public ITransport Transport{
			get{
				return transport;
			}
		}

		ChunkInputStream(byte[] initBuf)
		{
			memBuf = initBuf;
			memStream = new MemoryStream(initBuf);
			beInput = new MarshalReader( memStream, transport);
		}

		/// <summary>
		/// Allocates a zero-filled buffer of exactly size bytes; the caller fills MemBuf directly,
		/// so the stream position stays at 0.
		/// </summary>
		internal static ChunkInputStream alloc( ITransport transport, int size)
		{
			ChunkInputStream cis = new ChunkInputStream( new byte[size]);
			cis.transport = transport;
			return cis;
		}

		internal static ChunkInputStream alloc( ITransport transport, byte[] initBuf)
		{
			ChunkInputStream cis = new ChunkInputStream( initBuf);
			cis.transport = transport;
			return cis;
		}

		internal MemoryStream InMemStream {
			get {
				return memStream;
			}
		}

		internal byte[]	MemBuf {
			get {
				return memBuf;
			}

		}

		internal void Reset()
		{
			memStream.Position = 0;
		}

		internal void Reposition( int pos)
		{
			memStream.Position = pos;
		}

		/// <summary>
		/// Clamps n so the position stays within 0..Length: at position 10 of a 20-byte frame,
		/// Skip(15) moves to 20 and Skip(-15) moves to 0.
		/// </summary>
		internal void Skip( long n)
		{

			if (memStream.Position + n > memStream.Length) {
				n = memStream.Length - memStream.Position;
			}
			if (memStream.Position + n < 0) {
				n = -memStream.Position;
			}

			memStream.Seek(n, SeekOrigin.Current);
			
		}

		/// <summary>
		/// Returns the bytes consumed so far, not the buffer length.
		/// </summary>
		public long Size() {
			return memStream.Position;
		}
		
		public IMarshalReadable ReadMarshalable() {
			int typeCode = ReadInt();
			int len = ReadInt();
			// The body end is computed before decoding; if the object reads less than its declared
			// length, the position jumps to that end so the next value lines up, and this method
			// only ever moves the position forward.
			long pos = memStream.Position + len;
			int availableLen = (int)(memStream.Length - memStream.Position);
			if (len > availableLen) {
				throw new IOException("EOF detected. " + 
					"Stream does not have enough bytes for reading entire MarshalReadable object" +
					"(Marshal type code=" + typeCode + ")");
			}
			IMarshalReadable readable = transport.CreateMarshalReadable( typeCode);
			readable.Unmarshal(this);
			if (memStream.Position < pos) {
				memStream.Position = pos;
			}
			return readable;
		}

		public int Read() {
			return beInput.Read();
		}
		public sbyte ReadByte() {
			return beInput.ReadByte();
		}
		/// <summary>
		/// Read() yields 0..255, unlike ReadByte's signed value.
		/// </summary>
		public int ReadUnsignedByte() {
			return beInput.Read();
		}
		public int Read(byte[] b, int off, int len) {
			return beInput.Read(b, off, len);
		}
		public bool ReadBoolean() {
			return beInput.ReadBoolean();
		}
		public short ReadShort() {
			return beInput.ReadShort();
		}
		public char ReadChar() {
			return beInput.ReadChar();
		}
		public int ReadInt() {
			return beInput.ReadInt();
		}
		public long ReadLong() {
			return beInput.ReadLong();
		}
		public float ReadFloat() {
			return beInput.ReadFloat();
		}
		public double ReadDouble() {
			return beInput.ReadDouble();
		}
		public String ReadString() {
			return beInput.ReadString();
		}
		public byte[] ReadStringAsBytes() {
			return beInput.ReadStringAsBytes();
		}
		/// <summary>
		/// Closing the reader also closes memStream, and MemBuf returns null afterwards.
		/// </summary>
		public void InternalClose() {
			beInput.InternalClose();
			if( memBuf != null)
			   memBuf = null;
		}
	}
}
