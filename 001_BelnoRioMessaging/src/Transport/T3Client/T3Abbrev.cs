namespace BelnoRio.Messaging.Transport.T3Client
{
    /// <summary>
    /// An abbreviation sent after a message's payload: its id and its content, each led by a
    /// T3 length.
    /// </summary>
    internal sealed class T3Abbrev
    {
        private readonly int id;
        private readonly byte[] content;

        internal T3Abbrev(int id, byte[] content)
        {
            this.id = id;
            this.content = content;
        }

        internal int Id
        {
            get { return id; }
        }

        internal byte[] Content
        {
            get { return content; }
        }

        private int ContentLength
        {
            get { return content == null ? 0 : content.Length; }
        }

        /// <summary>The number of bytes Write puts on the wire.</summary>
        internal int Size()
        {
            return T3.GetLengthNumBytes(id) + T3.GetLengthNumBytes(ContentLength) + ContentLength;
        }

        internal void Write(ChunkOutputStream output)
        {
            T3.WriteLength(output, id);
            T3.WriteLength(output, ContentLength);
            if (content != null)
            {
                output.Write(content, 0, content.Length);
            }
        }
    }
}
