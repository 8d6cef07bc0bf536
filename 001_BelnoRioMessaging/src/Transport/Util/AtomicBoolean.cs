namespace BelnoRio.Messaging.Transport.Util
{
    /// <summary>A flag set by one thread and seen at once by the others.</summary>
    internal sealed class AtomicBoolean
    {
        private volatile bool value;

        internal AtomicBoolean(bool initial)
        {
            value = initial;
        }

        internal bool Value
        {
            get { return value; }
            set { this.value = value; }
        }
    }
}
