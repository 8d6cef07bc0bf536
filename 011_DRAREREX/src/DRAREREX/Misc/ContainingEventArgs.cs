/*
 * Event arguments carrying one value of any type; ToString uses Data's ToString, so a null Data
 * throws.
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
}
