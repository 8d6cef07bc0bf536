/*
 * Reads the connection-create reply. The fields come in this order: a version-1 mask, the remote
 * connection id, the client id when the mask's bit 1 is set, an int acknowledge policy, and then a
 * ProxyConnectionMetaData that reads itself from the same reader. The properties expose these
 * values, with the policy turned into a boolean.
 */
using System;
using BelnoRio.Messaging.Transport;
using Util = BelnoRio.Messaging.Util;

namespace BelnoRio.Messaging.Proxy{
    sealed class ProxyConnectionCreateResponse:IMarshalReadable {
        private static readonly int EXTVERSION = 1;
        private const int _HAS_CLIENT_ID = 1;
        private const int _ACK_ALL = 1;
        private const int _ACK_PREV = 2;
        private long remoteConnectionId;
        private String clientId;
        private int acknowledgePolicy;
        private ProxyConnectionMetaData metadata;

        #region IMarshalReadable Members

        public int GetMarshalTypeCode(){
            return MarshalReadableFactory.PROXY_CONNECTION_CREATE_RESPONSE;
        }

        public void Unmarshal(IMarshalReader mr) {
            MarshalBitMask mask = new MarshalBitMask();
            mask.Unmarshal(mr);

            if (mask.Version != EXTVERSION) {
                throw new IllegalStateException("Version is incompabible");
            }
            this.remoteConnectionId = mr.ReadLong();

            if (mask.IsSet(_HAS_CLIENT_ID)) {
                this.clientId = mr.ReadString();
            }
            // The policy int is always present, whatever the mask bits are.
            this.acknowledgePolicy = mr.ReadInt();
            this.metadata = new ProxyConnectionMetaData();
            this.metadata.Unmarshal(mr);
        }

        #endregion

        internal long RemoteConnectionId{
            get{
                return this.remoteConnectionId;
            }
        }

        internal String ClientId{
            get{
                return this.clientId;
            }
        }

        /// <summary>
        /// The result is false only for the value 2 (_ACK_PREV). Every other value, including 1, 0
        /// or any unknown code, counts as acknowledge-all.
        /// </summary>
        internal bool IsAcknowledgePolicyAll{
            get{
                return this.acknowledgePolicy != _ACK_PREV;
            }
        }

        internal ProxyConnectionMetaData MetaData{
            get{
                return this.metadata;
            }
        }
    }
}
