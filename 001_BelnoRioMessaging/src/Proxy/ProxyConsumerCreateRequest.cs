/*
 * Request that asks the server to create a consumer on a destination. Each optional argument sets
 * its own mask bit only when it carries a value: a string that is neither null nor empty, a true
 * noLocal, or a nonzero messagesMaximum or redeliveryDelay. Marshal writes the mask word, then the
 * destination, then each present value in a fixed order. noLocal travels only as its bit and has
 * no value of its own.
 */
using System;

using BelnoRio.Messaging;
using BelnoRio.Messaging.Transport;
using BelnoRio.Messaging.Util;

namespace BelnoRio.Messaging.Proxy
{

    /// <summary>
   /// Unified Messaging  
   /// <para>
   /// This is the remote proxy class for the SessionRemote.createConsumer(...)
   ///  methods.
   /// </para>
   /// </summary>
internal sealed class ProxyConsumerCreateRequest 
            : IMarshalWritable
	{
		private const int EXTVERSION = 1;

		/// <summary>
		/// Bits 1 to 6 land at positions 8 to 13 of the first mask word; with only a name and a
		/// selector, version 1 gives 1 | 0x200 | 0x400 = 0x601.
		/// </summary>
		private const int _HASCLIENTID = 1;
		private const int _HASNAME = 2;
		private const int _HASSELECTOR = 3;
		private const int _ISNOLOCAL = 4;
		private const int _HASMESSAGESMAXIMUM = 5;
		private const int _HASREDELIVERYDELAY = 6;

		private String clientId;
		private String name;
		private ProxyDestination destination;
		private String selector;
		private bool noLocal;
		private int messagesMaximum;
		private long redeliveryDelay;

        
        internal String ClientId
        {
            get
            {
                return clientId;
            }
        }
        
        internal String Name
        {
            get
            {
                return name;
            }
        }

        internal ProxyDestination Destination
        {
            get
            {
                return destination;
            }
        }
        
        internal String Selector
        {
            get
            {
                return selector;
            }
        }
        
        internal bool NoLocal
        {
            get
            {
                return noLocal;
            }
        }
        
        internal int MessagesMaximum
        {
            get
            {
                return messagesMaximum;
            }
        }
        
        internal long RedeliveryDelay
        {
            get
            {
                return redeliveryDelay;
            }
        }


		private MarshalBitMask versionFlags = new MarshalBitMask(EXTVERSION);

		public ProxyConsumerCreateRequest(String clientId, String name, ProxyDestination destination, String selector, bool noLocal, int messagesMaximum, long redeliveryDelay)
		{
			// Null and empty strings are treated alike: the field stays null and its bit stays
			// clear, so nothing is written for it.
			if (( clientId != null ) && ( !clientId.Equals(string.Empty) )) 
			{
				versionFlags.SetBit(_HASCLIENTID);
				this.clientId = clientId;
			}
			if (( name != null ) && ( !name.Equals(string.Empty) )) 
			{
				versionFlags.SetBit(_HASNAME);
				this.name = name;
			}
			// Stored without a check; Marshal calls Marshal on it unconditionally.
			this.destination = destination;
			if (( selector != null ) && ( !selector.Equals(string.Empty) ))
			{
				versionFlags.SetBit(_HASSELECTOR);
				this.selector = selector;
			}
			if (noLocal)
			{
				versionFlags.SetBit(_ISNOLOCAL);
				this.noLocal = noLocal;
			}
			if (messagesMaximum != 0)
			{
				versionFlags.SetBit(_HASMESSAGESMAXIMUM);
				this.messagesMaximum = messagesMaximum;
			}
			if (redeliveryDelay != 0)
			{
				versionFlags.SetBit(_HASREDELIVERYDELAY);
				this.redeliveryDelay = redeliveryDelay;
			}
		}

		public int GetMarshalTypeCode()
		{
			return MarshalReadableFactory.PROXY_CONSUMER_CREATE_REQUEST;
		}

		/// <summary>
		/// Tests the same conditions as the constructor (non-null fields, nonzero numbers) instead
		/// of the mask, which agrees because each field is assigned only when its bit is set. The
		/// write order clientId, name, selector, messagesMaximum, redeliveryDelay is the order a
		/// reader must follow.
		/// </summary>
		public void Marshal(IMarshalWriter mw)
		{
			versionFlags.Marshal(mw);
			destination.Marshal(mw);
			if (clientId != null)
			{
				mw.WriteString(clientId);
			}
			if (name != null)
			{
				mw.WriteString(name);
			}
			if (selector != null)
			{
				mw.WriteString(selector);
			}
			if (messagesMaximum != 0)
			{
				mw.WriteInt(messagesMaximum);
			}
			if (redeliveryDelay != 0)
			{
				mw.WriteLong(redeliveryDelay);
			}
		}
	}
}
