namespace BelnoRio.Messaging.Transport.T3Client
{
    /// <summary>
    /// Wire constants of the T3 connection. A message is a fixed-size T3Header, the payload, a
    /// length-coded count of abbreviations and the abbreviations.
    /// </summary>
    internal static class T3
    {
        internal const int PROTOCOL_HDR_SIZE = T3Header.SIZE;

        /// <summary>The client opens a connection with these four ASCII bytes and its T3PeerInfo.</summary>
        internal const string HANDSHAKE_MAGIC = "BRT3";

        /// <summary>
        /// The server answers with one line: this word, its protocol version as five dotted fields
        /// and the connection's differentiator, separated by spaces; any other line is a refusal.
        /// </summary>
        internal const string HANDSHAKE_ACCEPT = "OK";

        /// <summary>The command of a header that carries one transport message.</summary>
        internal const sbyte CMD_ONE_WAY = 1;

        /// <summary>
        /// A length below 254 is one byte; up to 65535 it is the byte 254 and two bytes; above that
        /// it is 255 and four bytes, big-endian.
        /// </summary>
        internal static int GetLengthNumBytes(int length)
        {
            if (length < 254)
            {
                return 1;
            }
            return length <= 0xFFFF ? 3 : 5;
        }

        internal static void WriteLength(ChunkOutputStream output, int length)
        {
            if (length < 254)
            {
                output.WriteUnsignedByte(length);
            }
            else if (length <= 0xFFFF)
            {
                output.WriteUnsignedByte(254);
                output.WriteShort((short)length);
            }
            else
            {
                output.WriteUnsignedByte(255);
                output.WriteInt(length);
            }
        }
    }
}
