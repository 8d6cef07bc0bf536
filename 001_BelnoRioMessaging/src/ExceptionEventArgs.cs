/*
 * EventArgs that carries one MessageException, fixed at construction and exposed read-only.
 */
using System;

namespace BelnoRio.Messaging
{
    public class ExceptionEventArgs: EventArgs
    {
        private MessageException exception;

        public ExceptionEventArgs(MessageException exception)
        {
            this.exception = exception;
        }

        public MessageException Exception
        {
          get { return exception; }
        }

    }
}
