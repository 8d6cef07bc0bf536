/*
 * Represents one T3 message: a header, an opaque payload and an optional array of abbrevs.
 * ReadT3Message reads a header-sized chunk from a stream and parses it. It then reads the rest of
 * the message into a ChunkInputStream from ChunkInputStream.alloc, which Cleanup later closes.
 * Write works the other way: it expects the header slot and the body to be in the output stream
 * already, fills in the header with the computed length and offset, and appends the abbrev table.
 */
using System.IO;
using BelnoRio.Messaging.Util;

namespace BelnoRio.Messaging.Transport.T3Client
{
	public class T3Message
	{
		private const bool DEBUG_READ_ABBREVS = false;

		private T3Header hdr;
		private T3Abbrev[] abbrevs;
		private ChunkInputStream payload;
		private byte[] abbrevAsByte;

		internal T3Header MessageHeader
		{
			get
			{
				return hdr;
			}
		}

		internal ChunkInputStream Payload
		{
			get
			{
				return payload;
			}
		}

		internal T3Abbrev[] Abbrevs
		{
			get
			{
				return abbrevs;
			}
		}

		internal int BodyLength
		{
			get
			{
				// Offset marks where the abbrev table starts, so subtracting the header size
				// leaves just the body bytes.
				return hdr.Offset - T3.PROTOCOL_HDR_SIZE;
			}
		}

		private T3Message()
		{
			abbrevAsByte = null;
		}

		internal T3Message(T3Header hdr, T3Abbrev[] abbrevs)
		{
			this.hdr = hdr;
			this.abbrevs = abbrevs;
			abbrevAsByte = null;
		}

		/// <summary>
		/// releases resources that are hold by this message T3Message </summary>
		internal void Cleanup()
		{
			// Only messages built by ReadT3Message get a payload; for the others this does
			// nothing.
			if (payload != null)
			{
				payload.InternalClose();
			}
		}

		internal void Write(ChunkOutputStream mwi)
		{
			int nAbbrevs = abbrevs != null ? abbrevs.Length : 0;
			int abbrevSize = 0;
			if (abbrevs != null)
			{
				// abbrevSize counts the encoded abbrev count prefix plus every abbrev, so
				// MessageLength covers the whole message once the table is appended.
				abbrevSize = T3.GetLengthNumBytes(abbrevs.Length);
				foreach (T3Abbrev abbrev in abbrevs)
				{
					abbrevSize += abbrev.Size();
				}
			}

			// Requires the stream position to sit just past the body, with header space reserved
			// at position 0. For example, position 120 and abbrevSize 6 give MessageLength 126 and
			// Offset 120.
			hdr.MessageLength = (int) mwi.OutMemStream.Position + abbrevSize;
			hdr.Offset = (int) mwi.OutMemStream.Position;
			{
				int tmp = (int)mwi.OutMemStream.Position;
			// Jumps back to overwrite the reserved header at the start, then returns to the end to
			// append the abbrev table.
			mwi.OutMemStream.Position = 0;
			hdr.Write(mwi);
			mwi.OutMemStream.Position = tmp;
			T3.WriteLength(mwi, nAbbrevs);
				if (abbrevs != null)
				{
					for (int i = 0; i < abbrevs.Length; i++)
					{
						abbrevs[i].Write(mwi);
					}
				}
			}
		}

		internal static T3Message ReadT3Message(System.IO.Stream input, ITransport transport, ChunkInputStream mriHd)
		{
			T3Message t3 = new T3Message();
			int offset = 0;
			mriHd.Reset();
			// Stream.Read may return fewer bytes than asked, so reading loops until the whole
			// header is in MemBuf; a result of 0 or less means the stream ended.
			while (offset < T3.PROTOCOL_HDR_SIZE)
			{
				int read = input.Read(mriHd.MemBuf, offset, T3.PROTOCOL_HDR_SIZE - offset);
				if (read <= 0)
				{
					throw new IOException("EOF");
				}
				offset += read;
			}
			t3.hdr = new T3Header(mriHd);
			int lenPlusOffset = t3.hdr.MessageLength;
			// MessageLength includes the header, so len is the count of remaining body and abbrev
			// bytes; a negative result is rejected before any buffer is allocated.
			int len = lenPlusOffset - T3.PROTOCOL_HDR_SIZE;
			if (lenPlusOffset < T3.PROTOCOL_HDR_SIZE || len < 0)
			{
				throw new IOException("Invalid message length: " + lenPlusOffset);
			}
			ChunkInputStream mri = ChunkInputStream.alloc(transport, len);
			offset = 0;
			while (offset < len)
			{
				int read = input.Read(mri.MemBuf, offset, len - offset);
				if (read <= 0)
				{
					throw new IOException("EOF");
				}
				offset += read;
			}
			// Abbrevs are not parsed here: they stay inside the payload, and the abbrevs field
			// stays null.
			t3.payload = mri;

			return t3;
		}

		internal void Print()
		{
			if (!Logger.IsLoggable(Logger.Category.T3, Logger.Level.Verbose))
			{
				return;
			}
			Logger.LogLn(hdr.ToString());
			Logger.LogLn("{  ***** abbrev *****");
			if (abbrevAsByte != null)
			{
				// Counting from 1 breaks the line after every tenth byte.
				for (int i = 1; i <= abbrevAsByte.Length; i++)
				{
					Logger.Log("" + abbrevAsByte[i - 1] + " ");
					if (i % 10 == 0)
					{
						Logger.Log("\n");
					}
				}
				Logger.LogLn("");
			}
			else if (abbrevs != null)
			{
				for (int i = 0; i < abbrevs.Length; i++)
				{
					Logger.LogLn("id: " + abbrevs[i].Id);
					byte[] abbrev = abbrevs[i].Content;

					if (abbrev != null && abbrev.Length != 0)
					{
						for (int k = 1; k <= abbrev.Length; k++)
						{
							Logger.Log("" + abbrev[k - 1] + " ");
							if (k % 10 == 0)
							{
								Logger.Log("\n");
							}
						}
						Logger.Log("\n");
					}
				}
				Logger.Log("");
			}
			Logger.Log("}\n");
		}

		internal void PrintAbbrevs()
		{
		}

		private static byte readByte(System.IO.Stream input)
		{
			// ReadByte returns -1 at end of stream, which is turned into an IOException.
			int b = input.ReadByte();
			if (b < 0)
			{
				throw new IOException("EOF");
			}
			return (byte)b;
		}

		private static int ReadLength(System.IO.Stream input)
		{
			byte b = readByte(input);
			int val = b & 0xff;
			// Variable-length count: a first byte below 254 is the value itself, 254 means two
			// big-endian bytes follow, and any other value means four. For example, FE 01 2C reads
			// as 1<<8 | 0x2C = 300.
			if (val < 254)
			{
				return val;
			}
			else if (val == 254)
			{
				int byte1 = readByte(input) & 0xff;
				int byte2 = readByte(input) & 0xff;
				return byte1 << 8 | byte2;
			}

			int val1 = readByte(input) & 0xff;
			int val2 = readByte(input) & 0xff;
			int val3 = readByte(input) & 0xff;
			int val4 = readByte(input) & 0xff;
			return val1 << 24 | val2 << 16 | val3 << 8 | val4;
		}
	}
}
