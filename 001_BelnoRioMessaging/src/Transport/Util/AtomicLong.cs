namespace BelnoRio.Messaging.Transport.Util
{
    /// <summary>A long read and changed atomically by several threads.</summary>
    internal sealed class AtomicLong
    {
        private long value;

        internal AtomicLong(long initial)
        {
            value = initial;
        }

        internal long Value
        {
            get { return System.Threading.Interlocked.Read(ref value); }
        }

        /// <summary>Returns the value before the decrement.</summary>
        internal long getAndDecrement()
        {
            return System.Threading.Interlocked.Decrement(ref value) + 1;
        }
    }
}
