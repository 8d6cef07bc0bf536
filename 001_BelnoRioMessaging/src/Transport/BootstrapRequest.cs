/*
 * Carries the name of a service class to bootstrap into, plus two heartbeat settings, through the
 * marshal layer. Marshal writes a version byte, one extension byte, the class name, then both
 * heartbeat ints. Unmarshal reads back only the version, the extension flags and the name, so on
 * the receiving side the heartbeat fields keep their initial -1.
 */
namespace BelnoRio.Messaging.Transport
{
    class BootstrapRequest : IMarshalReadable, IMarshalWritable
    {
        private string bootstrapServiceClassName;        
        internal string BootstrapServiceClassName
        {
            get { return bootstrapServiceClassName; }
            set { bootstrapServiceClassName = value; }
        }
        
        /// <summary>
        /// Stays -1 unless the two-argument constructor sets it.
        /// </summary>
        private int heartbeatInterval = -1;

        private int allowedMissedHeartBeats = -1;

        public int GetMarshalTypeCode()
        {
            return 20000;
        }

        public BootstrapRequest(int hbInterval, int missedBeats)
        {
            this.heartbeatInterval = hbInterval;
            this.allowedMissedHeartBeats = missedBeats;
        }

        public BootstrapRequest()
        {}

        public void Marshal(IMarshalWriter mw)
        {
            mw.WriteUnsignedByte(1); // version
            mw.WriteUnsignedByte(0); // extensions          
            mw.WriteString(bootstrapServiceClassName);
            mw.WriteInt(heartbeatInterval);
            mw.WriteInt(allowedMissedHeartBeats);
        }

        public void Unmarshal(IMarshalReader mr)
        {
            mr.Read(); // skip version
            // Consumes extension bytes while bit 0 is set; the single 0 written by Marshal ends
            // the loop after one byte.
            while ((mr.ReadByte() & 1) != 0)
                ; // skip extension flags
            bootstrapServiceClassName = mr.ReadString();
        }
    }
}
