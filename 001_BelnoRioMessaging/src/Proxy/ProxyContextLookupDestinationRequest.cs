/*
 * Carries a destination name to the remote context as a marshalable request. Marshal writes the
 * shared version bit mask for version 1 followed by the name, and the response type unmarshals the
 * reply after checking the same version.
 */
using System;
using BelnoRio.Messaging.Transport;

namespace BelnoRio.Messaging.Proxy
{

    internal sealed class ProxyContextLookupDestinationRequest : IMarshalWritable
    {
        private static readonly int EXTVERSION = 1;

        private static readonly MarshalBitMask versionFlags =
            new MarshalBitMask(EXTVERSION);

        private int marshalTypeCode;
        private string jndiName;

        public string JNDIName
        {
            get
            {
                return jndiName;
            }
        }

        public ProxyContextLookupDestinationRequest(String jndiName)
        {
            marshalTypeCode = MarshalReadableFactory.PROXY_CONTEXT_LOOKUP_DESTINATION_REQUEST;
            this.jndiName = jndiName;
        }

        public int GetMarshalTypeCode()
        {
            return marshalTypeCode;
        }

        public void Marshal(IMarshalWriter mw)
        {
            // The bit mask is written before the name, so the remote reader can check the version
            // before reading any payload.
            versionFlags.Marshal(mw);
            mw.WriteString(jndiName);
        }
    }
}
