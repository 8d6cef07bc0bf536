/*
 * Request that asks the server to create a queue or topic by name. The constructor records which
 * optional parts are present as bits in a version-1 mask. Marshal writes the mask, then the name,
 * then the type only when its bit is set.
 */
using System;
using IMarshalWritable = BelnoRio.Messaging.Transport.IMarshalWritable;
using IMarshalWriter = BelnoRio.Messaging.Transport.IMarshalWriter;

using Logger = BelnoRio.Messaging.Util.Logger;

namespace BelnoRio.Messaging.Proxy
{
    /// <summary>Request creation of queue or topic.</summary>
	sealed class ProxyDestinationCreateRequest : IMarshalWritable
    {
        private const int EXTVERSION = 1;
        /// <summary>
        /// Bit numbers within versionFlags. A set bit tells the receiver that the matching field or
        /// property applies.
        /// </summary>
        private const int _HAS_DESTINATION_TYPE = 1;
        private const int _IS_TEMPORARY = 2;
        public const int TYPE_QUEUE = 1;
        public const int TYPE_TOPIC = 2;

        /// <summary>
        /// A type of -1 means none: the bit stays clear and no type is written. For example,
        /// ("orders", TYPE_QUEUE, false) sets only the type bit. Temporary has no field on the wire
        /// of its own; only its bit in the mask carries it.
        /// </summary>
        public ProxyDestinationCreateRequest(String destinationName, int destinationType, bool temporary)
            : base()
        {
            this.destinationName = destinationName;
            if (destinationType != -1)
            {
                versionFlags.SetBit(_HAS_DESTINATION_TYPE);
                this.destinationType = destinationType;
            }
            if (temporary)
            {
                versionFlags.SetBit(_IS_TEMPORARY);
                this.temporary = temporary;
            }
        }

        public String DestinationName
        {
            get { return destinationName; }
            set { destinationName = value; }
        }
        public int DestinationType
        {
            get { return destinationType; }
        }
        public bool Temporary
        {
            get { return temporary; }
        }

        #region wlmsgio.MarshalTypeCode

        public int GetMarshalTypeCode()
        {
            return MarshalReadableFactory.PROXY_DESTINATION_CREATE_REQUEST;
        }

        #endregion
        #region wlmsgio.IMarshalWritable

        /// <summary>
        /// Writes the mask, the name, and then the type only when its bit is set.
        /// </summary>
        public void Marshal(IMarshalWriter mw)
        {
            this.versionFlags.Marshal(mw);
            mw.WriteString(this.destinationName);
            if (versionFlags.IsSet(_HAS_DESTINATION_TYPE))
            {
                mw.WriteInt(destinationType);
            }
        }

        #endregion

		private string destinationName;
		private int destinationType;
		private bool temporary;
		private MarshalBitMask versionFlags = new MarshalBitMask(EXTVERSION);
    };

}
