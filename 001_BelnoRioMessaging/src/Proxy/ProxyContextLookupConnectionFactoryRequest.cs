/*
 * Request that looks up a connection factory by name: the version word followed by the name as a
 * string, written with no null check.
 */
using System;

using BelnoRio.Messaging;
using BelnoRio.Messaging.Transport;
using BelnoRio.Messaging.Util;

namespace BelnoRio.Messaging.Proxy { 

/// <summary>
    /// Unified Messaging
    /// <para>
    /// This is the remote proxy class for the ContextRemote.lookupConnectionFactory(...)
    /// method.
    /// </para>
    /// </summary>
internal sealed class ProxyContextLookupConnectionFactoryRequest 
            : IMarshalWritable
	{
	
		private const int EXTVERSION = 1;

		/// <summary>
		/// One mask shared by every instance of this class; no bit is ever set on it, so it always
		/// marshals as the single word holding version 1.
		/// </summary>
		private static readonly MarshalBitMask versionFlags;

		static ProxyContextLookupConnectionFactoryRequest ()
		{
			versionFlags = new MarshalBitMask (EXTVERSION);
		}		

		private string jndiName;
		
		public string JNDIName {
			get {
				return this.jndiName;
			}
		}

		public ProxyContextLookupConnectionFactoryRequest (String jndiName)
		{
			this.jndiName = jndiName;
		}

		public int GetMarshalTypeCode()
		{
			return MarshalReadableFactory.PROXY_CONTEXT_LOOKUP_CONNECTION_FACTORY_REQUEST;
		}
		
		public void Marshal (IMarshalWriter mw)
		{
			versionFlags.Marshal(mw);
            
			mw.WriteString (jndiName);
		}
	}

}
