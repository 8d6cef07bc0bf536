/*
 * Builds a connection start, stop or close command. The command is sent only as a bit in a
 * version-1 mask, and the code itself is not written. For example, COMMAND_STOP (2) sets bit 2. A
 * code other than 1, 2 or 3 sets no bit, but it is still stored and returned by CommandCode.
 */
using BelnoRio.Messaging.Transport;

namespace BelnoRio.Messaging.Proxy{
    sealed class ProxyConnectionCommandRequest: IMarshalWritable {
        private static readonly int EXTVERSION = 1;
        private MarshalBitMask versionFlags = new MarshalBitMask(EXTVERSION);

        public const int COMMAND_START = 1;
        public const int COMMAND_STOP = 2;
        public const int COMMAND_CLOSE = 3;

        private int commandCode;

        public ProxyConnectionCommandRequest(int commandCode) {
            if (commandCode == COMMAND_START) {
                this.versionFlags.SetBit(COMMAND_START);
            }
            if (commandCode == COMMAND_STOP) {
                this.versionFlags.SetBit(COMMAND_STOP);
            }
            if (commandCode == COMMAND_CLOSE) { 
                this.versionFlags.SetBit(COMMAND_CLOSE);
            }
            this.commandCode = commandCode;
        }

        #region IMarshalWritable Members
        public int GetMarshalTypeCode() {
            return MarshalReadableFactory.PROXY_CONNECTION_COMMAND_REQUEST;
        }

        /// <summary>
        /// Only the mask goes out. The receiver can learn the command only from which bit is set.
        /// </summary>
        public void Marshal(IMarshalWriter mw) {
            this.versionFlags.Marshal(mw);
        }

        #endregion

        public int CommandCode{
            get{
                return commandCode;
            }
        }
    }
}
