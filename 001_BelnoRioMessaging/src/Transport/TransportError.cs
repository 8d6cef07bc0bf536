/*
 * Wraps an exception so it can be sent across the transport and rebuilt on the other side. Marshal
 * writes version and extension bytes, a count, the type names of the exception and of each inner
 * exception, and then the exception's full text. Unmarshal reads that layout back into
 * ExceptionNames and wraps the text in a new SystemException, marking the instance as remote. The
 * original exception types are not recreated.
 */
namespace BelnoRio.Messaging.Transport
{


    using System;
    using System.Collections;

    /// <summary>
    /// Transport error carrying an exception.
    /// </summary>
    public sealed class TransportError : IMarshalWritable, IMarshalReadable
    {

        private System.Exception throwable = null;

        /// <summary>
        /// List of remote exceptions
        /// </summary>

        private ArrayList ExceptionArray = new ArrayList(10);

        public const int TYPE_CODE = 20001;

        /// <summary>
        /// Set only by Unmarshal, so it separates an error received from a peer from one created
        /// locally.
        /// </summary>
        private bool isRemoteException;

        /// <summary>
        /// The throwable exception
        /// </summary>
        public System.Exception Exception { get { return throwable; } }

        /// <summary>
        /// Gets the exception names.
        /// </summary>
        public ArrayList ExceptionNames { get { return ExceptionArray; } }


        public bool IsRemoteException
        {
            get
            {
                return isRemoteException;
            }
        }

        /// <summary>
        /// Gets the marshal type code.
        /// </summary>
        /// <returns></returns>
        public int GetMarshalTypeCode()
        {
            return TYPE_CODE;
        }

        public TransportError()
        {

        }
        /// <summary>
        /// Create an returned transport error.
        /// </summary>
        /// <param name="t"></param>
        public TransportError(System.Exception t)
        {
            throwable = t;
            // Only the outer type name is stored here; Marshal rebuilds the whole chain of names
            // itself instead of using this list.
            ExceptionArray.Add(t.GetType().Name);
        }

        public TransportError(System.Exception t, bool isPeerGone)
        {
            throwable = t;
            ExceptionArray.Add(t.GetType().Name);
        }

        public TransportError(string s, bool isPeerGone)
        {
            throwable = new System.SystemException(s);
            ExceptionArray.Add("SystemException");
        }

        public bool PeerGone { get { throw new System.NotImplementedException("not implemented"); } }


        public void Marshal(IMarshalWriter mw)
        {
            mw.WriteUnsignedByte(1); // version
            mw.WriteUnsignedByte(0); // extensions

            if (throwable != null)
            {
                ArrayList names = new ArrayList(10);
                names.Add(throwable.GetType().Name);
                for (System.Exception inner = throwable.InnerException; inner != null; inner = inner.InnerException)
                {
                    names.Add(inner.GetType().Name);
                }
                // The count is the number of names plus one for the trailing text; for an
                // exception with one inner exception it is 3, meaning two names followed by the
                // text.
                mw.WriteInt(names.Count + 1); //to include stack trace
                for (int index = 0; index < names.Count; index++)
                {
                    String name = (String)names[index];
                    mw.WriteString(name);
                }
                mw.WriteString(throwable.ToString());
            }
            else
                mw.WriteString("null");
        }

        public void Unmarshal(IMarshalReader mr)
        {
            mr.Read(); // skip version 
            // Same extension skip as in the marshalled layout: bytes are consumed until one has
            // bit 0 clear.
            while ((mr.ReadByte() & 1) != 0)
                ; // skip extension flags
            this.isRemoteException = true;
            int listLength = mr.ReadInt();
            // Reads listLength - 1 names and leaves the final entry as the text; a count of 3
            // gives two names and then the text.
            for (int i = 0; i < listLength - 1; ++i)
            {
                ExceptionArray.Add(mr.ReadString());
            }
            // The text becomes the message of a new SystemException, so after Unmarshal the
            // Exception property is a SystemException whatever the sender's type was.
            throwable = new System.SystemException(mr.ReadString());
        }

        /// <summary>
        /// Convert a TransportError to a string
        /// </summary>
        /// <returns></returns>
        public override String ToString()
        {
            return "TransportError:<" + throwable + ">";
        }
    }

}
