/*
 * Wire form of an object message whose body is already serialized bytes. After the base headers
 * come a version mask and, when the data bit is set, a length-prefixed block of bytes. Null and
 * empty bodies are both written as the mask alone.
 */
using System;
using IMarshalReader = BelnoRio.Messaging.Transport.IMarshalReader;
using IMarshalWriter = BelnoRio.Messaging.Transport.IMarshalWriter;

using Logger = BelnoRio.Messaging.Util.Logger;

namespace BelnoRio.Messaging.Proxy
{

	/// <summary> Wire message for <code>IObjectMessage</code>. </summary>

	sealed class ProxyObjectMessage : ProxyMessage
	{
		private const int EXTVERSION = 1;
		private const int _HAS_DATA = 1;

		private byte[] bodyBytes;
		public byte[] BodyBytes
		{
			get { return bodyBytes; }
			set { bodyBytes = value; }
		}

		public ProxyObjectMessage()
		{
		}

		public ProxyObjectMessage(byte[] bodyBytes)
		{
			this.bodyBytes = bodyBytes;
		}

		internal ProxyObjectMessage(ObjectMessage message)
			: this(message, null, null)
		{
		}

		internal ProxyObjectMessage(ObjectMessage message, Destination destination,
			Destination replyDestination) :
			base(message, destination, replyDestination)
		{
			// Takes the source proxy's byte array reference, so both messages share one array.
			bodyBytes = message.Proxy.BodyBytes;
		}

		public override String ToString()
		{
			// Concatenating a byte array prints its type name, not its contents.
			return "ObjectMessage[" + this.MessageId + " bytes = " + BodyBytes + "]";
		}

		public override void Marshal(IMarshalWriter mw)
		{
			base.Marshal(mw);

			MarshalBitMask versionFlags = new MarshalBitMask(EXTVERSION);
			// The data bit is set only for a non-null, non-empty body.
			if (bodyBytes != null && bodyBytes.Length != 0) versionFlags.SetBit(_HAS_DATA);

			versionFlags.Marshal(mw);
			if (versionFlags.IsSet(_HAS_DATA))
			{
				mw.WriteInt(bodyBytes.Length);
				mw.Write(bodyBytes, 0, bodyBytes.Length);
			}
		}

		#region wlmsgio.MarshalTypeCode

		public override int GetMarshalTypeCode()
		{
			return MarshalReadableFactory.PROXY_OBJECT_MESSAGE_IMPL;
		}

		#endregion
		#region wlmsgio.IMarshalReadable

		public override void Unmarshal(IMarshalReader mr)
		{
			base.Unmarshal(mr);

			MarshalBitMask versionFlags = new MarshalBitMask();
			versionFlags.Unmarshal(mr);
			if (versionFlags.Version != EXTVERSION)
			{
				throw new IllegalStateException("Version is incompabible");
			}
			// When the bit is clear, bodyBytes keeps whatever it held, which is null on a new
			// instance.
			if (versionFlags.IsSet(_HAS_DATA))
			{
				int length = mr.ReadInt();
				// A negative length is rejected before any array is allocated.
				if (length < 0)
				{
					throw new IllegalStateException("Invalid object message body length: " + length);
				}
				bodyBytes = new byte[length];
				// Read may return fewer bytes than asked for, so this loops until length bytes
				// have arrived. For example, length 100 read as 60 then 40 ends after two calls; a
				// return of 0 or less before then throws with the number of missing bytes.
				for (int n, read = 0; read < length; read += n)
				{
					if ((n = mr.Read(bodyBytes, read, length - read)) <= 0)
					{
						throw new IllegalStateException("Object message body ends " + (length - read) + " bytes early");
					}
				}
			}
		}

		#endregion

		public override sbyte Type
		{
			get { return ProxyMessage.OBJECTMESSAGEIMPL; }
		}

		public override void NullBody()
		{
			bodyBytes = null;
		}

		public override ProxyMessage Copy()
		{
			ProxyObjectMessage message = new ProxyObjectMessage();
			Copy(message);
			// The copy shares this message's byte array.
			message.bodyBytes = this.bodyBytes;
			return message;
		}
	}
}
