/*
 * Defines a typed event delegate and an interface that raises errors as exceptions.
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
