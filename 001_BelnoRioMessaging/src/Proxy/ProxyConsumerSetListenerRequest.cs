/*
 * Request that sets or clears a consumer's message listener on the server. The mask carries bit 1
 * when a listener is present and bit 2 when lastSequenceNumber is nonzero. Marshal writes
 * listenerServiceId only under bit 1 and lastSequenceNumber only under bit 2, each as a long after
 * the mask word.
 */
using BelnoRio.Messaging;
using BelnoRio.Messaging.Transport;
using BelnoRio.Messaging.Util;

namespace BelnoRio.Messaging.Proxy {
	/// <summary>
   /// Unified Messaging
   ///<para>
   /// This is the remote proxy class for the ConsumerRemote.setMessageListener(...)
   ///  methods.
   ///  </para>
   /// </summary>
internal sealed class ProxyConsumerSetListenerRequest
            : IMarshalWritable
	{
		private const int EXTVERSION = 1;

		private const int _HAS_LISTENER = 1;
        private const int _HAS_SEQUENCE_NUMBER = 2;

		
        private bool hasListener;
		private long lastSequenceNumber;
		private long listenerServiceId;
		
        
        public bool HasListener
		{
			get
			{
				return hasListener;
			}
		}

		
        public long  LastSequenceNumber
		{
			get
			{
				return lastSequenceNumber;
			}
		}
		
        
        public long  ListenerServiceId
		{
			get
			{
				return listenerServiceId;
			}
		}


		private MarshalBitMask versionFlags = new MarshalBitMask(EXTVERSION);

		public ProxyConsumerSetListenerRequest(bool hasListener, long listenerServiceId, long lastSequenceNumber)
		{
			if (hasListener)
			{
				versionFlags.SetBit(_HAS_LISTENER);
				this.hasListener = hasListener;
			}
			// Zero means no sequence number: bit 2 stays clear and LastSequenceNumber reads 0.
			if (lastSequenceNumber != 0)
			{
				versionFlags.SetBit(_HAS_SEQUENCE_NUMBER);
				this.lastSequenceNumber = lastSequenceNumber;
			}
			// Stored even when there is no listener, but then never written, so clearing a
			// listener sends only the mask and, if nonzero, the sequence number.
			this.listenerServiceId = listenerServiceId;
		}

		public int GetMarshalTypeCode()
		{
			return MarshalReadableFactory.PROXY_CONSUMER_SET_LISTENER_REQUEST;
		}

		public void Marshal(IMarshalWriter mw)
		{
			versionFlags.Marshal(mw);

			if (versionFlags.IsSet(_HAS_LISTENER))
			{
				mw.WriteLong(listenerServiceId);
			}
			if (versionFlags.IsSet(_HAS_SEQUENCE_NUMBER))
			{
				mw.WriteLong(lastSequenceNumber);
			}
		}
	}

}
