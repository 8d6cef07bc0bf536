/*
 * Publishes errors through an event whose handler receives ContainingEventArgs typed by Exception.
 */
using System;

namespace DRAREREX.Misc
{
    public delegate void ContainingEventHandler<T>(object sender, ContainingEventArgs<T> e);

    public interface IErrorReporter
    {
        event ContainingEventHandler<Exception> OnError;
    }
}
