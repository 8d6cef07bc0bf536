/*
 * Wire form of a map message. The base headers are followed by a version mask whose data bit says
 * whether a serialized PrimitiveMap follows, so an empty map costs only the mask. Every
 * constructor creates a map or stores the one it is given, so the map is not null after
 * construction.
 */
using System;
using System.Collections.Generic;

using IMarshalWriter = BelnoRio.Messaging.Transport.IMarshalWriter;
using IMarshalReader = BelnoRio.Messaging.Transport.IMarshalReader;

using PrimitiveMap = BelnoRio.Messaging.Util.PrimitiveMap;
using Logger = BelnoRio.Messaging.Util.Logger;

namespace BelnoRio.Messaging.Proxy
{
    /// <summary>Wire message for <c>IMapMessage</c>.</summary>
    sealed class ProxyMapMessage : ProxyMessage
    {
        private const int EXTVERSION = 1;
        private const int _HAS_DATA = 1;

		private PrimitiveMap map;

		internal PrimitiveMap Map
		{
			get { return this.map; }
		}

        public ProxyMapMessage()
        {
			this.map = new PrimitiveMap();
        }

		/// <summary>
		/// A null argument gets a new empty map.
		/// </summary>
		public ProxyMapMessage(PrimitiveMap map)
		{
			if (map == null)
			{
				this.map = new PrimitiveMap();
			}
			else
			{
				this.map = map;
			}
		}

        public ProxyMapMessage(MapMessage message)
			: this(message, null, null)
        {
        }

		/// <summary>
		/// Builds its map from the source message's proxy map, and the base handles the headers and
		/// destinations.
		/// </summary>
		public ProxyMapMessage(MapMessage message,
			Destination destination, Destination replyDestination)
			: base(message, destination, replyDestination)
        {
			// copy the body
			this.map = new PrimitiveMap(message.Proxy.Map);
        }

        public override sbyte Type
        {
            get { return ProxyMessage.MAPMESSAGEIMPL; }
        }

        #region public methods

		public bool itemExists(String name)
		{
			return this.map.ContainsKey(name);
		}

		/// <summary>
		/// A map holding a=1 and b=2 renders as MapMessage[id(a,1)(b,2)], with no separator between
		/// the id and the first pair.
		/// </summary>
		public override String ToString()
		{
			String res = "";
			foreach (KeyValuePair<string, object> kv in this.map)
			{
				res = res + "(" + kv.Key + "," + kv.Value + ")";
			}
			return "MapMessage[" + this.MessageId + res + "]";
		}

        public override void Marshal(IMarshalWriter mw)
        {
            base.Marshal(mw);

            MarshalBitMask versionFlags = new MarshalBitMask(EXTVERSION);
            // The data bit is set only for a non-empty map, and the map is written only when the
            // bit is set.
            if (map.Count != 0) versionFlags.SetBit(_HAS_DATA);

            versionFlags.Marshal(mw);
			if (versionFlags.IsSet(_HAS_DATA))
			{
				this.map.Marshal(mw);
			}
        }

        #endregion
        #region wlmsgio.MarshalTypeCode

        public override int GetMarshalTypeCode()
        {
            return MarshalReadableFactory.PROXY_MAP_MESSAGE_IMPL;
        }

        #endregion
        #region wlmsgio.IMarshalReadable

        public override void Unmarshal(IMarshalReader mr)
        {
            base.Unmarshal(mr);

            MarshalBitMask versionFlags = new MarshalBitMask();
            versionFlags.Unmarshal(mr);
            if (versionFlags.Version != EXTVERSION)
            {
                throw new IllegalStateException("Version is incompabible");
            }
            // Cleared before reading, so a reused instance keeps no entries from earlier content;
            // a clear data bit leaves the map empty.
            this.map.Clear();
			if (versionFlags.IsSet(_HAS_DATA))
			{
				this.map.Unmarshal(mr);
			}
        }

        #endregion

        public override void NullBody()
        {
			this.map.Clear();
        }
        
		/// <summary>
		/// Headers come from the base Copy; the map entries are then assigned one by one into the
		/// new message's map.
		/// </summary>
		public override ProxyMessage Copy()
        {
            ProxyMapMessage message = new ProxyMapMessage();
            Copy(message);
            foreach (KeyValuePair<string, object> kv in this.map)
            {
                message.Map[kv.Key] = kv.Value;
            }
            return message;
        }
    }
}
