/*
 * Reads the bootstrap reply: a version bit mask that must be version 1, followed by one long
 * service id that BootStrapServiceId exposes.
 */
using System;
using BelnoRio.Messaging.Transport;
using Util = BelnoRio.Messaging.Util;
using Net = System.Net;

namespace BelnoRio.Messaging.Proxy{
    class ProxyBootstrapResponse:IMarshalReadable{
        private static readonly int EXTVERSION = 1;
        private long bootStrapServiceId;

        internal long BootStrapServiceId {
            get{
                return bootStrapServiceId;
            }
        }

        #region IMarshalReadable Members

        public int GetMarshalTypeCode(){
            return MarshalReadableFactory.PROXY_BOOTSTRAP_RESPONSE;
        }

        public void Unmarshal(IMarshalReader mr) {
            MarshalBitMask mask = new MarshalBitMask();
            mask.Unmarshal(mr);

            // The only check is the version. This mask carries no optional fields, so the long
            // always follows it.
            if (mask.Version != EXTVERSION) {
                throw new IllegalStateException("Version is incompabible");
            }
            this.bootStrapServiceId = mr.ReadLong();
        }

        #endregion
    }
}
