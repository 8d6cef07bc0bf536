/*
 * Carries a text message whose body is a single string. Marshal writes the base message fields,
 * then a version-flag mask whose data bit says whether a string follows, which tells a null text
 * apart from any written string. Unmarshal reads in the same order and leaves the text unchanged
 * when the bit is clear.
 */
using System;



using BelnoRio.Messaging.Transport;

namespace BelnoRio.Messaging.Proxy
{
	internal class ProxyTextMessage : ProxyMessage
	{
		private const int EXTVERSION			= 1;
		private const int _HAS_STRING_DATA		= 1;

		private string text;
		public string Text
		{
			get
			{
				return text;
			}

			set
			{
				text = value;
			}
		}
        #region IMarshalReadable Members

        public override sbyte Type
        {
            get
            {
                return (sbyte)MessageType.TEXT;
            }
        }

        #endregion

        public ProxyTextMessage()
		{
		}
		public ProxyTextMessage(TextMessage message)
			: base(message)
		{}

        public ProxyTextMessage(string text)
		{
			this.text = text;
		}

        public override void NullBody()
        {
            // Null, not empty, so the next Marshal leaves the data bit clear.
            text = null;
        }

        public override string ToString()
        {
            // Texts under 40 characters show in full; longer ones show their first 30 characters
            // plus "...". A 45-character text therefore prints 30 characters.
            return "TextMessage[" + MessageId + ", " +
                ((text == null) ? "null" : ((text.Length < 40) ?
                text : text.Substring(0, 30) + "...")) +
                "]";
        }

        public override void Marshal(IMarshalWriter mw)
		{
			base.Marshal(mw);

			MarshalBitMask versionFlags = new MarshalBitMask(EXTVERSION);

			if (text != null)
				versionFlags.SetBit(_HAS_STRING_DATA);

			versionFlags.Marshal(mw);

			if (text != null)
				mw.WriteString(text);
		}

        #region IMarshalWritable Members

        public override int GetMarshalTypeCode()
        {
            return MarshalReadableFactory.PROXY_TEXT_MESSAGE_IMPL;
        }

        public override void Unmarshal(IMarshalReader mr)
        {
            base.Unmarshal(mr);

            MarshalBitMask versionFlags = new MarshalBitMask();
            versionFlags.Unmarshal(mr);

            if (versionFlags.Version != EXTVERSION)
                throw new IllegalStateException(
                    "Version is incompatible");

            if (versionFlags.IsSet(_HAS_STRING_DATA))
            {
                text = mr.ReadString();
            }
        }

        #endregion

        public override ProxyMessage Copy()
        {
            ProxyTextMessage w = new ProxyTextMessage();
            Copy(w);
            // Copy(w) handles the base fields. The text is assigned here because it is private to
            // this class.
            w.text = this.text;
            return w;
        }

    }
}
