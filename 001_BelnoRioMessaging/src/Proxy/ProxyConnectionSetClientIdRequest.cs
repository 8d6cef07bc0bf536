using System;

using BelnoRio.Messaging;
using BelnoRio.Messaging.Transport;
using BelnoRio.Messaging.Util;

namespace BelnoRio.Messaging.Proxy {

	/// <summary>
   /// Unified Messaging  
   /// <para>
   /// This is the remote proxy class for the ConnectionRemote.setClientId
   /// method.
   /// </para>
   /// </summary>
internal sealed class ProxyConnectionSetClientIdRequest 
            : IMarshalWritable
	{

		private const int EXTVERSION = 1;

		private const int _HAS_CLIENT_ID = 1;

		private String clientId;
		
                
        /// <summary>
        /// ClientId to set for connection
        /// </summary>
		public String ClientId
		{
			get
			{
				return clientId;
			}
		}

		/// <summary>
		/// The mask starts with the version in its low byte; optional fields add bits to it.
		/// </summary>
		private MarshalBitMask versionFlags = new MarshalBitMask(EXTVERSION);

		/// <summary>
        /// Creates thic request
        /// </summary>
        /// <param name="clientId">ClientId to set for connection</param>
		public ProxyConnectionSetClientIdRequest(String clientId)
		{
			// A null client ID leaves the bit clear and writes no string.
			if (clientId != null)
			{
				versionFlags.SetBit(_HAS_CLIENT_ID);
				this.clientId = clientId;
			}
		}

		public int GetMarshalTypeCode()
		{
			return MarshalReadableFactory.PROXY_CONNECTION_SET_CLIENT_ID_REQUEST;
		}

		/// <summary>
		/// The mask goes first so the reader knows whether a string follows.
		/// </summary>
		public void Marshal(IMarshalWriter mw)
		{
			versionFlags.Marshal(mw);
			if (versionFlags.IsSet(_HAS_CLIENT_ID))
			{
				mw.WriteString(clientId);
			}
		}
	}
}
