/*
 * Holds a destination's name, type byte, optional creation argument, distributed flag and optional
 * serialized bytes, and moves them over the wire. Marshal writes a versioned bit mask whose bits
 * announce which optional parts follow, then the name, the type byte, length-prefixed bytes if
 * present and the creation argument if present. Unmarshal reads in exactly that order, rejects any
 * version other than 1 and derives the type enum, queue flag and temporary flag from the type
 * byte.
 */
using System;
using System.IO;
using BelnoRio.Messaging.Transport;

namespace BelnoRio.Messaging.Proxy
{
    /// <summary>
    /// Represents a queue or topic destination for messages. Instances of
    /// destinations are created through an IContext's lookupDestination
    /// method.
    /// </summary>
    public class ProxyDestination : IMarshalWritable, IMarshalReadable
    {
        private const sbyte EXTVERSION = 1;
        // private member indicating properties
        private const int _SERIALIZED_DESTINATION = 1;
        /// <summary>
        /// These are bit numbers in the MarshalBitMask: 1 says serialized bytes follow, 2 says a
        /// creation argument follows, and 3 marks a distributed destination.
        /// </summary>
        private const int _HAS_CREATE_DESTINATION_ARG = 2;
        private const int _IS_DISTRIBUTED_DESTINATION = 3;
        public const sbyte TYPE_QUEUE = 1;
        public const sbyte TYPE_TOPIC = 2;
        public const sbyte TYPE_TEMP_QUEUE = 3;
        public const sbyte TYPE_TEMP_TOPIC = 4;

        private string name;
        private string createDestinationArgument;
        // distributed v non-distributed attribute of destination
        private bool isDD;
        /// <summary>
        /// Set only by Unmarshal from bit 1, and when true Marshal writes marshaledDestination back
        /// out, so the bytes pass through unchanged.
        /// </summary>
        private bool marshaled;
        private byte[] marshaledDestination;
        private int typeInt;
        private Constants.DestinationType typeEnum;
        private bool queue;
        private bool temporary;

        //internal instances creation
        internal ProxyDestination()
        {
            // The fields stay at their defaults until Unmarshal fills them, so a freshly built
            // instance marshals with no flags set.
            marshaledDestination = null;
        }

        internal Constants.DestinationType DestinationType
        {
            get
            {
                return typeEnum;
            }
        }

        internal string Name
        {
            get
            {
                return name;
            }
        }

        internal string CreateDestinationArgument
        {
            get
            {
                return createDestinationArgument;
            }
        }

        internal bool IsQueue
        {
            get
            {
                return queue;
            }
        }

        internal bool IsTemporary
        {
            get
            {
                return temporary;
            }
        }

        public override string ToString()
        {
            // Produces the name after a plus sign, for example name Q1 gives ProxyDestination<+
            // Q1>.
            return "ProxyDestination<" + "+ " + name + ">";
        }

        public int GetMarshalTypeCode()
        {
            return MarshalReadableFactory.PROXY_DESTINATION_IMPL;
        }

        public void Marshal(IMarshalWriter mw)
        {
            MarshalBitMask flags = new MarshalBitMask(EXTVERSION);
            // Each bit set here matches an optional part written below; Unmarshal reads the same
            // bits to know which parts to expect, so flags and write order must change together.
            if (marshaled)
            {
                flags.SetBit(_SERIALIZED_DESTINATION);
            }
            if (createDestinationArgument != null)
            {
                flags.SetBit(_HAS_CREATE_DESTINATION_ARG);
            }
            if (isDD)
            {
                flags.SetBit(_IS_DISTRIBUTED_DESTINATION);
            }
            flags.Marshal(mw);

            mw.WriteString(name);
            // The type is written as the same single byte it was read from, so an unmarshaled
            // destination round-trips its type code unchanged.
            mw.WriteByte((sbyte)(this.typeInt));

            if (marshaled)
            {
                // The byte array is length-prefixed so the reader knows how many raw bytes to
                // consume before the optional creation argument.
                mw.WriteInt(marshaledDestination.Length);
                mw.Write(marshaledDestination, 0,
                    marshaledDestination.Length);
            }

            if (createDestinationArgument != null)
            {
                mw.WriteString(createDestinationArgument);
            }
        }

        public void Unmarshal(IMarshalReader mr)
        {
            MarshalBitMask flags = new MarshalBitMask();
            flags.Unmarshal(mr);
            if (flags.Version != EXTVERSION)
            {
                throw new IllegalStateException(
                        "Version is incompabible");
            }

            marshaled = flags.IsSet(_SERIALIZED_DESTINATION);
            isDD = flags.IsSet(_IS_DISTRIBUTED_DESTINATION);

            this.name = mr.ReadString();

            typeInt = mr.ReadByte();
            if (marshaled)
            {
                int length = mr.ReadInt();
                // A negative length is rejected; zero is allowed and ReadBytes then returns an
                // empty array without reading anything.
                if (length < 0)
                {
                    throw new IllegalStateException(
                            "Invalid destination length");
                }
                marshaledDestination = ReadBytes(mr, length);
            }
            // Without bit 2 the field is left as it was, which is null for a new instance, and
            // Marshal then leaves bit 2 clear and writes no argument.
            if (flags.IsSet(_HAS_CREATE_DESTINATION_ARG))
            {
                this.createDestinationArgument = mr.ReadString();
            }
            // A type byte matching no case leaves typeEnum, queue and temporary untouched, so on a
            // new instance IsQueue and IsTemporary stay false.
            switch (typeInt)
            {
                case TYPE_QUEUE:
                    typeEnum = Constants.DestinationType.Queue;
                    queue = true;
                    temporary = false;
                    break;
                case TYPE_TOPIC:
                    typeEnum = Constants.DestinationType.Topic;
                    queue = false;
                    temporary = false;
                    break;
                case 8:
                    typeEnum = Constants.DestinationType.TemporaryTopic;
                    queue = false;
                    temporary = true;
                    break;
                case 4:
                    typeEnum = Constants.DestinationType.TemporaryQueue;
                    queue = true;
                    temporary = true;
                    break;
            }
        }

        /// <summary>
        /// The buffer is capped at 4096 bytes whatever length claims, and the MemoryStream grows
        /// only as data actually arrives; for a length of 10000 with full reads the loop copies
        /// 4096, 4096 and then 1808 bytes.
        /// </summary>
        private static byte[] ReadBytes(IMarshalReader mr, int length)
        {
            byte[] chunk = new byte[Math.Min(length, 4096)];
            using (MemoryStream ms = new MemoryStream())
            {
                int remaining = length;
                while (remaining > 0)
                {
                    // Only the bytes that Read returns are kept; data that ends early fails.
                    int n = mr.Read(chunk, 0, Math.Min(remaining, chunk.Length));
                    if (n <= 0)
                    {
                        throw new IllegalStateException("Destination data ends " + remaining + " bytes early");
                    }
                    ms.Write(chunk, 0, n);
                    // The loop ends only when remaining reaches exactly zero, because each read
                    // asks for no more than what is still owed.
                    remaining -= n;
                }
                return ms.ToArray();
            }
        }
    }
}
