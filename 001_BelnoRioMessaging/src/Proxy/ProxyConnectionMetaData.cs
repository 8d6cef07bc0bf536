using System;

using BelnoRio.Messaging;
using BelnoRio.Messaging.Transport;

namespace BelnoRio.Messaging.Proxy
{

    /// <summary>
    /// Unified Messaging  
    /// <para>
    /// This is proxy implimentation of ConnectionMetaData interface. This is an Immutable object at the client side. 
    /// </para>
    /// </summary>
    public class ProxyConnectionMetaData
            : IMarshalReadable, IConnectionMetaData
	{
		/// <summary>
		/// The reply is rejected unless its mask carries exactly this version.
		/// </summary>
		private const int EXTVERSION = 1;

		/// <summary>
		/// Flag numbers index bits in the mask; the bit position is the flag number plus seven,
		/// past the low version byte.
		/// </summary>
		private const int _HAS_PROVIDER_NAME = 1;
		private const int _HAS_JMSSPEC_VERSION = 2;

		private MarshalBitMask versionFlags;

		private int majorVersion = -1;
		private int minorVersion = -1;
		private String providerName;
		private String version;
		private String[] propertyNames;
		private int providerMajorVersion = -1;
		private int providerMinorVersion = -1;
		private String providerVersion;

		/// <summary>
    /// This constructor should be used by transport.
    /// </summary>
		public ProxyConnectionMetaData ()
        {
        }

		/// <summary>
		/// Throws if called before Unmarshal, because propertyNames is only set there.
		/// </summary>
		public override String ToString()
		{
			String tmpPropertyNames = "";
		
			// Names are joined with ", " so that names a, b give "a, b".
			for ( int i = 0; i < propertyNames.Length; ++i )
			{
				if ( i > 0 )
				{
					tmpPropertyNames += ", ";
				}
				tmpPropertyNames += (String)propertyNames[i];
			}
		
			return
				"ProxyConnectionMetaData<"
					+"JMS Spec. version=" + version
					+", JMS spec. major version=" + majorVersion
					+", JMS spec. minor ver.=" + minorVersion
					+" Vendor=" + providerName
					+" Version= " + providerVersion
					+", Provider major version=" + providerMajorVersion
					+", Provider minor version=" + providerMinorVersion
					+" PropertyNames=" + tmpPropertyNames
				+" >";
		}

        /// <summary>
        /// Gets the JMS major version number.
        /// </summary>
		public int JMSMajorVersion 
		{
			get 
			{
				return majorVersion;
			}
		}	

        /// <summary>
        /// Gets the JMS minor version number.
        /// </summary>
		public int JMSMinorVersion
		{
			get 
			{
				return minorVersion;
			}
		}	
	
        /// <summary>
        /// Gets the JMS provider name.
        /// </summary>
		public String JMSProviderName
		{
			get 
			{
				return providerName;
			}
		}
		
                /// <summary>
        /// Gets the JMS version string.
        /// </summary>
		public String JMSVersion
		{
			get 
			{
				return version;
			}
		}
		
                /// <summary>
        /// Gets the JMSX property names.
        /// </summary>
		public System.Collections.IEnumerator GetJMSXPropertyNames()
		{
			return (System.Collections.IEnumerator)propertyNames.GetEnumerator();	
		}
		
                                /// <summary>
        /// Gets the provider JMS major version number.
        /// </summary>
		public int ProviderMajorVersion
		{
			get 
			{
				return providerMajorVersion;
			}
		}	

		
                
        /// <summary>
        /// Gets the provider JMS minor version number.
        /// </summary>
		public int ProviderMinorVersion
		{
			get 
			{
				return providerMinorVersion;
			}
		}
		
                        /// <summary>
        /// Gets the provider JMS version string.
        /// </summary>
		public String ProviderVersion
		{
			get 
			{
				return providerVersion;
			}
		}

		/// <summary>
		/// Type code the transport uses to pick this reader; it must match what the server sends.
		/// </summary>
		public int GetMarshalTypeCode ()
		{
			return MarshalReadableFactory.PROXY_CONNECTION_METADATA_IMPL;
		}

		/// <summary>
		/// Fields are read in the fixed order the server writes them; a changed order or a missed
		/// optional field shifts every later read.
		/// </summary>
		public void Unmarshal (IMarshalReader mr)
		{
			versionFlags = new MarshalBitMask ();
			versionFlags.Unmarshal (mr);

			if (versionFlags.Version != EXTVERSION) {
				throw new IllegalStateException ("Version is incompabible");
			}

			majorVersion = mr.ReadInt ();
			minorVersion = mr.ReadInt ();

			// Provider name and spec version are on the wire only when their bits are set, so they
			// stay null otherwise.
			if (versionFlags.IsSet (_HAS_PROVIDER_NAME)) {
				providerName = mr.ReadString ();
			}

			if (versionFlags.IsSet (_HAS_JMSSPEC_VERSION)) {
				version = mr.ReadString ();
			}

			// The property names come as one space-separated string, so "A B" gives two names; an
			// empty string gives one empty name.
			propertyNames = mr.ReadString ().Split (' ');

			providerMajorVersion = mr.ReadInt ();
			providerMinorVersion = mr.ReadInt ();
			providerVersion = mr.ReadString ();
		}
	}
}
