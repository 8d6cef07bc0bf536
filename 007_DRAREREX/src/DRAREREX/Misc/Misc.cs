/*
 * Event plumbing for a single payload. ContainingEventArgs wraps a value of any type,
 * ContainingEventHandler delivers it, and IErrorReporter exposes errors through one such event.
 */
using System;

namespace DRAREREX.Misc
{
    public class ContainingEventArgs<T> : EventArgs
    {
        public ContainingEventArgs(T data) { Data = data; }
        public T Data { get; private set; }
        public override string ToString()
        {
            // Throws if Data is null, because ToString is called on it directly.
            return Data.ToString();
        }
    }

    public delegate void ContainingEventHandler<T>(object sender, ContainingEventArgs<T> e);

    public interface IErrorReporter
    {
        event ContainingEventHandler<Exception> OnError;
    }
}
