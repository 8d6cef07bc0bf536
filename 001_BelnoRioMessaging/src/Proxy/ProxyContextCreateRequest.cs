/*
 * Request that creates a context on the server from an environment dictionary. The environment is
 * wrapped in a PrimitiveMap when the request is built. Marshal writes the plain version word with
 * no optional bits, followed by that map.
 */
using System;
using BelnoRio.Messaging;
using BelnoRio.Messaging.Transport;
using BelnoRio.Messaging.Util;

namespace BelnoRio.Messaging.Proxy {

	/// <summary>
    /// Unified Messaging
    /// <para>
    /// This is the remote proxy class for the ContextRemote.createContext(...)
    /// method.
    /// </para>
    /// </summary>
	internal sealed class ProxyContextCreateRequest 
            : IMarshalWritable
	{
		private const int EXTVERSION = 1;

                private BelnoRio.Messaging.Util.PrimitiveMap env;

                public BelnoRio.Messaging.Util.PrimitiveMap Environment
                {
                    get
                    {
                        return env;
                    }
                }


		private MarshalBitMask versionFlags = new MarshalBitMask(EXTVERSION);

		public ProxyContextCreateRequest(System.Collections.Generic.IDictionary<String, Object> env) 
		{
			// Wrapped at construction, so Environment and Marshal see the PrimitiveMap rather than
			// the caller's dictionary.
			this.env = new PrimitiveMap(env);
		}
		
		
		public int GetMarshalTypeCode()
        {
			return MarshalReadableFactory.PROXY_CONTEXT_CREATE_REQUEST;
		}
	
	    public void Marshal (IMarshalWriter mw)
		{
			versionFlags.Marshal(mw);
            		
			env.Marshal (mw);
		}
	}
}
