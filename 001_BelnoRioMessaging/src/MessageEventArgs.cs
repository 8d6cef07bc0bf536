/*
 * EventArgs that carries one IMessage, fixed at construction and exposed read-only.
 */
using System;

namespace BelnoRio.Messaging
{
    public class MessageEventArgs: EventArgs
    {
        private IMessage message;

        public MessageEventArgs(IMessage message)
        {
            this.message = message;
        }

        public IMessage Message
        {
            get { return message; }
        }
    }
}
