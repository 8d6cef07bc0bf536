/*
 * Wraps any value as event arguments, with the matching handler delegate that CSU.Call raises
 * after wrapping a raw value.
 */
using System;

namespace DRAREREX.Misc
{
    public class ContainingEventArgs<T> : EventArgs
    {
        public ContainingEventArgs(T data)
        {
            Data = data;
        }
        public T Data { get; private set; }
        public override string ToString()
        {
            return Data.ToString();
        }
    }

    public delegate void ContainingEventHandler<T>(object sender, ContainingEventArgs<T> e);
}
