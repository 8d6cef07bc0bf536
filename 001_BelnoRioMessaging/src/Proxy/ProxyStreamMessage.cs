/*
 * Carries a stream message whose body is raw bytes held in a MemoryStream. Marshal writes the base
 * message fields, then a version-flag mask with a data bit, then the byte count and the bytes when
 * the stream is non-empty. Unmarshal reads in the same order, copies the body in chunks and
 * rewinds the stream so readers start at its beginning.
 */
using System;
using System.IO;


using BelnoRio.Messaging.Transport;
using System.Runtime.InteropServices;

namespace BelnoRio.Messaging.Proxy
{
	internal sealed class ProxyStreamMessage : ProxyMessage
	{
		static readonly int EXTVERSION = 1;

		const int _HAS_DATA				= 1;

		MemoryStream stream;
		
		public byte[] BodyBytes
		{
			get
			{
				// ToArray returns the whole content regardless of the stream's position.
				return stream.ToArray();
			}
			set
			{
				// Setting replaces the stream; null gives an empty body rather than a null stream.
				stream = new MemoryStream();
				if (value != null)
				{
					stream.Write(value, 0, value.Length);
				}
			}
		}

		public  MemoryStream Stream
		{
			get
			{
				return this.stream;
			}
			set
			{
				stream = value;
			}
		}

		public ProxyStreamMessage()
		{
			stream = new MemoryStream();
		}
		public override string ToString()
		{
			return "StreamMessage[" + MessageId + " bytes length = " + 
				stream.Length + "]";
		}

		public override void Marshal(IMarshalWriter mw)
		{
			base.Marshal(mw);
			
			MarshalBitMask versionFlags = new MarshalBitMask(EXTVERSION);
			// An empty or null stream writes only the mask. The reader then sees no data bit and
			// leaves its own stream as it was.
			if(stream != null && stream.Length != 0)
				versionFlags.SetBit(_HAS_DATA);
			versionFlags.Marshal(mw);

			if (versionFlags.IsSet(_HAS_DATA))
			{
				mw.WriteInt (System.Convert.ToInt32(stream.Length));
				// GetBuffer exposes the backing array without copying. Only the first Length bytes
				// are written, whatever the current position.
				mw.Write(stream.GetBuffer(), 0, System.Convert.ToInt32(stream.Length));
			}
		}

        #region IMarshalWritable Members

        public override int GetMarshalTypeCode()
        {
            return MarshalReadableFactory.PROXY_STREAM_MESSAGE_IMPL;
        }

        public override void Unmarshal(IMarshalReader mr)
        {
            base.Unmarshal(mr);

            MarshalBitMask versionFlags = new MarshalBitMask();
            versionFlags.Unmarshal(mr);

            if (versionFlags.Version != EXTVERSION)
                throw new IllegalStateException(
                    "Version is incompabible");

            if (versionFlags.IsSet(_HAS_DATA))
            {
                int length = mr.ReadInt();
                if (length < 0)
                    throw new IllegalStateException(
                        "Invalid stream message length");
                stream = new MemoryStream();
                // The buffer is capped at 8192 bytes. A length of 20000 is read as 8192, 8192 and
                // 3616, while a length of 100 uses a 100-byte buffer.
                byte[] data = new byte[Math.Min(length, 8192)];
                int remaining = length;
                while (remaining > 0)
                {
                    int count = mr.Read(data, 0, Math.Min(remaining, data.Length));
                    if (count <= 0)
                        throw new IllegalStateException(
                            "Stream message body ends " + remaining + " bytes early");
                    stream.Write(data, 0, count);
                    remaining -= count;
                }
                stream.Position = 0;
            }
        }

        public override sbyte Type
        {
            get
            {
                return (sbyte)MessageType.STREAM;
            }
        }

        public override void NullBody()
        {
            stream = new MemoryStream();

        }

        public override ProxyMessage Copy()
        {
            ProxyStreamMessage w = new ProxyStreamMessage();
            Copy(w);
            w.BodyBytes = this.BodyBytes;
            return w;
        }

        #endregion

    }
}
