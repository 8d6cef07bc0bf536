/*
 * Builds and caches a serialized identity record made of flags, a differentiator, a host address,
 * a raw address and a port list. The constructor copies the ports and then encodes everything once
 * into buf, with a single zero byte in front. The encoding follows the object serialization stream
 * layout: magic, version, class descriptor, then a block-data section. Accessors expose the
 * fields, and Server and Bootstrapping derive their answers from serverName and the
 * differentiator.
 */
namespace BelnoRio.Messaging.Transport.T3Client
{
	internal sealed class T3JVMID
	{
		private const long serialVersionUID = -2573312136796037590L;

		internal const int INVALID_PORT = -1;
		private const long INVALID_DIFFERENTIATOR = 0L;

		/// <summary>
		/// Bit masks for the flags byte; each constant is a distinct bit, so several can be
		/// combined with OR.
		/// </summary>
		internal const byte HAS_HOST_ADDRESS = 0x01;
		private const byte HAS_ROUTER = 0x02;
		private const byte HAS_CLUSTER_ADDRESS = 0x04;
		internal const byte HAS_DOMAIN_NAME = 0x08;
		internal const byte HAS_SERVER_NAME = 0x10;
		internal const byte HAS_DNS_NAME = 0x20;
		private const byte HAS_CHANNEL = 0x40;

		// Values for ObjectStreamClass.flags.
		private const byte SC_BLOCK_DATA = 0x08;
		private const byte SC_EXTERNALIZABLE = 0x04;

		private const short STREAM_VERSION = 5;

		private const string className = "belnorio.rjvm.JVMID";

		private byte flags;
		private string hostAddress;
		private long differentiator;
		private int rawAddress;
		private int[] ports;
		private string serverName;
		private string dnsName;

		private byte[] buf;

		internal byte[] Buf
		{
			get
			{
				return buf;
			}
		}

		internal bool Server
		{
			get
			{
				return serverName != null || Bootstrapping;
			}
		}

		internal bool Bootstrapping
		{
			get
			{
				return differentiator == INVALID_DIFFERENTIATOR;
			}
		}

		internal byte Flags
		{
			get
			{
				return flags;
			}
		}

		internal long Differentiator
		{
			get
			{
				return differentiator;
			}
		}

		internal string HostAddress
		{
			get
			{
				return hostAddress;
			}
		}

		internal int RawAddress
		{
			get
			{
				return rawAddress;
			}
		}

		/// <summary>
		/// Returns the internal array itself, so a caller that changes it changes this instance's
		/// ports, but buf is not re-encoded.
		/// </summary>
		internal int[] Ports
		{
			get
			{
				return ports;
			}
		}

		internal string DNSName
		{
			get
			{
				return dnsName;
			}
		}

		internal string ServerName
		{
			get
			{
				return serverName;
			}
		}

		internal T3JVMID(byte flags, long differentiator, string hostAddress, int rawAddress, int[] ports)
		{
			this.flags = flags;
			this.differentiator = differentiator;
			this.hostAddress = hostAddress;
			this.rawAddress = rawAddress;
			serverName = null;
			dnsName = null;
			// copy the ports
			if (ports != null)
			{
				// Copying means later changes to the caller's array affect neither this instance
				// nor the encoded buf.
				this.ports = new int[ports.Length];
				for (int i = 0; i < ports.Length; ++i)
				{
					this.ports[i] = ports[i];
				}
			}

			ChunkOutputStream output = ChunkOutputStream.alloc();
			output.WriteByte(0); // in mem stream version
			Write(output);
			// buf is built once here, and WriteTo replays it, so the fields are not serialized
			// again afterwards.
			buf = output.OutMemStream.ToArray();
		}

		// Write this on an outputstream, not in our internal buf
		private void WriteTo(ChunkOutputStream outStream)
		{
			// Writes the whole cached encoding, including the leading zero byte written by the
			// constructor.
			outStream.Write(buf, 0, buf.Length);
		}

		private void Write(ChunkOutputStream output)
		{
			output.WriteShort(STREAM_MAGIC);
			output.WriteShort(STREAM_VERSION);

			// TC_OBJECT is 0x73
			output.WriteUnsignedByte(TC_OBJECT);
			output.WriteUnsignedByte(TC_CLASSDESC); // object is a class

			// ObjectStreamClass.write
			output.WriteUTFString(className); // name
			output.WriteLong(serialVersionUID); // id
			output.WriteUnsignedByte(SC_BLOCK_DATA | SC_EXTERNALIZABLE); // flags
			output.WriteShort(0); // # fields

			// Finish off by writing magic for end of class annotations
			output.WriteUnsignedByte(TC_ENDBLOCKDATA);
			output.WriteUnsignedByte(TC_NULL); // no super class
			output.WriteUnsignedByte(TC_BLOCKDATA); //start of blockdata

			// Position just before the one-byte length slot; the length is back-patched once the
			// block content is known.
			int startPoint = (int) output.OutMemStream.Position; // used to calculate blockdata length

			output.Skip(1); //skip blockdata length

			output.WriteUnsignedByte(flags);
			output.WriteLong(differentiator); // differentiator
			output.WriteUTFString(hostAddress);
			// dnsName is emitted only when non-null, and it sits between the host address and the
			// raw address.
			if (dnsName != null)
			{
				// property set
				output.WriteUTFString(dnsName);
			}
			output.WriteInt(rawAddress);

			// A null port list and an empty one both encode as a count of 0 with no entries.
			if (ports == null || ports.Length == 0)
			{
				output.WriteInt(0);
			}
			else
			{
				output.WriteInt(ports.Length);
				for (int i = 0; i < ports.Length; ++i)
				{
					output.WriteInt(ports[i]);
				}
			}

			int endPoint = (int) output.OutMemStream.Position;
			// Subtracting 1 leaves out the length byte itself; for example, startPoint 40 and
			// endPoint 81 give a block length of 40.
			int blockLength = endPoint - startPoint - 1; // one byte for the length
			// Seeks back to patch the length, then restores the end position so that
			// TC_ENDBLOCKDATA follows the block.
			output.OutMemStream.Position = startPoint;
			output.WriteUnsignedByte(blockLength);
			output.OutMemStream.Position = endPoint;
			output.WriteUnsignedByte(TC_ENDBLOCKDATA);
		}

		private static byte TC_NULL = 0x70;
		private static byte TC_CLASSDESC = 0x72;
		private static byte TC_OBJECT = 0x73;
		private static byte TC_BLOCKDATA = 0x77;
		private static byte TC_ENDBLOCKDATA = 0x78;
		private static short STREAM_MAGIC = unchecked((short) 0xACED);
	}
}
