namespace BelnoRio.Messaging.Transport
{
    using System;

    /// <summary>
    /// Exception for transport failures. The two-argument form keeps the cause as InnerException,
    /// so TransportError.Marshal also writes its type name.
    /// </summary>
    class TransportException : System.Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TransportException"/> class.
        /// </summary>
        /// <param name="cause">The cause.</param>
        public TransportException(String cause) : base(cause) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="TransportException"/> class.
        /// </summary>
        /// <param name="cause">The cause.</param>
        /// <param name="rootException">Inner exception</param>
        public TransportException(String cause, System.Exception rootException) : base(cause, rootException) { }
    }
}
