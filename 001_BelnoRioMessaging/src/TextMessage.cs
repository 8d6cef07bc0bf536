using System;
using BelnoRio.Messaging.Proxy;

namespace BelnoRio.Messaging
{
    /// <summary>
    /// A Message whose body contains a String.class.
    /// </summary>
    internal sealed class TextMessage : Message, ITextMessage
    {
        private ProxyTextMessage Proxy
        {
            get
            {
                return (ProxyTextMessage)base.proxyMsg;
            }
        }

        /// <summary>
        /// CreateMessage(TEXTMESSAGEIMPL) has to yield a ProxyTextMessage, because Proxy casts to
        /// that type.
        /// </summary>
        public TextMessage() : base(ProxyMessage.CreateMessage(ProxyMessage.TEXTMESSAGEIMPL))
        {
        }

        internal TextMessage(ProxyTextMessage proxyMessage) : base(proxyMessage)
        {
        }

        public TextMessage(string text) : this()
        {
            Proxy.Text = text;
        }

        protected override void NullBody()
        {
            // Clearing the body sets the text to null, not to an empty string.
            this.Proxy.Text = null;
        }

        public string Text
        {
            get
            {
                return Proxy.Text;
            }
            set
            {
                Proxy.Text = value;
            }
        }
	}
}
