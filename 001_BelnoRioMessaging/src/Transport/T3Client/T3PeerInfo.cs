using BelnoRio.Messaging.Transport.Util;

namespace BelnoRio.Messaging.Transport.T3Client {
    /// <summary>
    /// A T3PeerInfo instance encapsulates the T3 protocol version number that
    /// is negotiated when a T3 connection is initially setup. The protocol
    /// versions used by clients and servers connected by T3 connections are
    /// not allowed to change again after initial negotiation. Therefore, the
    /// T3PeerInfo instance is immutable.
    /// </summary>
    public class T3PeerInfo {
        /// <summary>
        /// A T3 protocol major version number.
        /// </summary>
        private int major;

        /// <summary>
        /// A T3 protocol minor version number.
        /// </summary>
        private int minor;

        /// <summary>
        /// Like major and minor, these are assigned only in the constructors, which keeps instances
        /// immutable.
        /// </summary>
        private int servicepack;
        private int rollingpatch;
        private bool temporarypatch;

        /// <summary>
        /// These fields are public and not readonly, so changing one after class load does not
        /// alter defaultPeerInfo, which was built from the values at initialization.
        /// </summary>
        public static int DEFAULT_PROTOCOL_VERSION_MAJOR = 10;
        public static int DEFAULT_PROTOCOL_VERSION_MINOR = 0;
        public static int DEFAULT_PROTOCOL_VERSION_SERVICEPACK = 0;
        public static int DEFAULT_PROTOCOL_VERSION_ROLLINGPATCH = 0;
        public static bool DEFAULT_PROTOCOL_VERSION_TEMPORARYPATCH = false;

        public static T3PeerInfo defaultPeerInfo = new T3PeerInfo(
            DEFAULT_PROTOCOL_VERSION_MAJOR,
            DEFAULT_PROTOCOL_VERSION_MINOR,
            DEFAULT_PROTOCOL_VERSION_SERVICEPACK,
            DEFAULT_PROTOCOL_VERSION_ROLLINGPATCH,
            DEFAULT_PROTOCOL_VERSION_TEMPORARYPATCH);
        
        public int Major { get { return major; } }
        public int Minor { get { return minor; } }
        public int ServicePack { get { return servicepack; } }
        public int RollingPatch { get { return rollingpatch; } }
        public bool TemporaryPatch { get { return temporarypatch; } }
        /// <summary>
        /// The patch flag is left out, so two instances differing only in TemporaryPatch show the
        /// same Version text.
        /// </summary>
        public string Version { get { return "" + major + "." + minor + "." + servicepack + "." + rollingpatch; } }
        public string DefaultVersion { get { return "" + DEFAULT_PROTOCOL_VERSION_MAJOR + "." + DEFAULT_PROTOCOL_VERSION_MINOR + "." + DEFAULT_PROTOCOL_VERSION_SERVICEPACK + "." + DEFAULT_PROTOCOL_VERSION_ROLLINGPATCH; } }

        //
        // Constructors
        //

        /// <summary>
        /// Constructs an initialized instance of {@code T3PeerInfo}.
        /// </summary>
        internal T3PeerInfo(int major, int minor, int servicepack, int rollingpatch, bool temporarypatch) {
            this.major = major;
            this.minor = minor;
            this.servicepack = servicepack;
            this.rollingpatch = rollingpatch;
            this.temporarypatch = temporarypatch;
        }

        /// <summary>
        /// Constructs a {@code PeerInfo} instance fron the desired or negotiated
        /// version.
        /// </summary>
        internal T3PeerInfo(string version) {
            UtilClass.Tokenizer tokenizer = new UtilClass.Tokenizer(version, ".");
            if (tokenizer.Count != 5) {
                throw new System.Exception("Unknown version syntax " + version);
            }
            int count = 0;
            while (tokenizer.HasMoreTokens()) {
                count++;
                string token = tokenizer.NextToken();
                switch (count) {
                    case 1:
                        // int.Parse throws on a non-numeric or overflowing component, so a bad
                        // version string fails during construction.
                        major = int.Parse(token);
                        break;
                    case 2:
                        minor = int.Parse(token);
                        break;
                    case 3:
                        servicepack = int.Parse(token);
                        break;
                    case 4:
                        rollingpatch = int.Parse(token);
                        break;
                    case 5:
                        // Case-insensitive match on "TRUE"; any other token, including a malformed
                        // one, yields false instead of throwing.
                        temporarypatch = token.ToUpper().Equals("TRUE");
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Serializes this PeerInfo instance onto the end of the specified
        /// OutputStream.
        /// </summary>
        /// <param name="output"> The OutputStream to which the serialized
        ///               representation of this PeerInfo instance will be
        ///               appended. </param>
        public void Write(ChunkOutputStream output) {
            // Wire order is major, minor, service pack, rolling patch, then the flag; a reader
            // must consume the fields in the same order.
            output.WriteInt(major);
            output.WriteInt(minor);
            output.WriteInt(servicepack);
            output.WriteInt(rollingpatch);
            output.WriteBoolean(temporarypatch);
        }
    }
}
