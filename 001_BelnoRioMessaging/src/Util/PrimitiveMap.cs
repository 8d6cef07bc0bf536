namespace BelnoRio.Messaging.Util
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;

    using BelnoRio.Messaging.Transport;

    /// <summary>
    /// A Map of primitive properties which is serializable.
    /// </summary>
    public class PrimitiveMap : System.Collections.Generic.IDictionary<String, object>, IMarshalWritable, IMarshalReadable
    {

        /// <summary>
        /// Marshal and Unmarshal both pass through this shared mask first, so the header layout is
        /// defined by MarshalBitMask.
        /// </summary>
        private static readonly int EXTVERSION = 1;

        private static readonly MarshalBitMask versionFlags = new MarshalBitMask(EXTVERSION);

        /// <summary>
        /// Primitive map storage
        /// </summary>
        private IDictionary<string, object> map;

        /// <summary>
        /// Wire tags for keys and values. They must match the tags the peer reads and writes.
        /// </summary>
        private const short TYPENULL = 99;
        private const short TYPESTRING = 102;
        private const short TYPEBOOLEAN = 103;
        private const short TYPEINTEGER = 104;
        private const short TYPELONG = 105;
        private const short TYPEBYTE = 106; // sbyte, not the java.lang.Byte
        private const short TYPESHORT = 107;
        private const short TYPEFLOAT = 108;
        private const short TYPEDOUBLE = 109;
        private const short TYPECHARACTER = 110;
        private const short TYPEBYTEARRAY = 111;
        private const short TYPEBIGSTRING = 112;

        /// <summary>
        /// Create a PrimitiveMap
        /// </summary>
        public PrimitiveMap()
        {
            map = new Dictionary<String, object>();
        }

        /// <summary>
        /// Create a PrimitiveMap from an existing IDictionary
        /// </summary>
        /// <param name="mapArg"></param>
        public PrimitiveMap(IDictionary<String, object> mapArg)
        {
            // Entries are copied into a new dictionary, so later adds or removes on mapArg do not
            // show here. The copy skips CheckValidType and the byte-to-sbyte step that Add
            // applies.
            map = new Dictionary<String, object>();
            foreach (KeyValuePair<String, object> e in mapArg)
            {
                map[e.Key] = e.Value;
            }
        }
        
        /// <summary>
        /// Check and validate the value type to be set for a property. 
        /// </summary>
        /// <param name="value"></param>
        protected virtual void CheckValidType(object value)
        {
            // Accepts null, byte[], string, ConnectionFactory, Destination and any value type.
            // Passing this check does not make a value marshalable: Marshal writes only the types
            // it tests for.
            if ((value != null) && (!(value is byte[])) && (!(value is System.String)) && !(value is ConnectionFactory) && !(value is Destination))
            {
                if (!value.GetType().IsPrimitive && !value.GetType().IsValueType)
                {
                    throw new ArgumentException("Invalid primitive value type: " + value.GetType().Name + " for value: " + value);
                }
            }
        }

        /// <summary>
        /// take a human readable dump of the map
        /// </summary>
        /// <returns> the generated string in a format like map is formatted by
        /// the toString() method of AbstractMap
        /// </returns>
        public override String ToString()
        {
            // An entry with key a and value 1 plus one with key b and value null prints as {a=1,
            // b=}. Order follows the dictionary's enumeration.
            String ret = "{";
            Boolean first = true;

            foreach (KeyValuePair<String, object> e in map)
            {
                if (!first)
                {
                    ret += ", ";
                }
                first = false;
                String key = e.Key;
                object value = e.Value;
                ret = ret + key + "=" + value;
            }
            ret += "}";
            return ret;
        }

        //
        // The following is the implementation of 
        //     System.Collections.Generic.IDictionary<TKey, TValue>
        //  interface.
        //

        /// <summary>
        /// Set a primitive value in the map
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        public void Add(String key, object value)
        {
            // impl note - validate that the argument is a primitive
            CheckValidType(value);
            // A byte is stored as the sbyte with the same bits, so 200 becomes -56, because
            // Marshal has a case for sbyte only. A duplicate key makes map.Add throw
            // ArgumentException.
            if (value is byte)
            {
                // special bytes
                map.Add(key, (sbyte)((byte)value));
            }
            else
            {
                // primitives, including String, and byte[].
                map.Add(key, value);
            }
        }

        /// <summary>
        /// Determines whether this PrimitiveMap contains the specified key.
        /// </summary>
        /// <param name="key">The key to locate in the PrimitiveMap.</param>
        /// <returns>true if the PrimitiveMap contains an element with the specified key; otherwise, false.</returns>
        public bool ContainsKey(string key)
        {
            return map.ContainsKey(key);
        }

        /// <summary>
        /// Gets an System.Collections.Generic.ICollection`1 containing the keys of the System.Collections.Generic.IDictionary`2.
        /// </summary>
        public System.Collections.Generic.ICollection<string> Keys
        {
            // This is the dictionary's own key collection, so it reflects later changes to the
            // map.
            get { return map.Keys; }
        }

        /// <summary>
        /// Removes the element with the specified key from the System.Collections.Generic.IDictionary`2.
        /// </summary>
        /// <param name="key">The key of the element to remove.</param>
        /// <returns>true if the element is successfully removed; otherwise, false.</returns>
        public bool Remove(string key)
        {
            return map.Remove(key);
        }

        /// <summary>
        /// Gets the value associated with the specified key.
        /// </summary>
        /// <param name="key">The key whose value to get.</param>
        /// <param name="value">When this method returns, the value associated with the specified key,
        /// if the key is found; otherwise, the default value for the type of the value parameter.</param>
        /// <returns>true if the PrimitiveMap contains an element with the specified key; otherwise, false.</returns>
        public bool TryGetValue(string key, out object value)
        {
            return map.TryGetValue(key, out value);
        }

        /// <summary>
        /// Gets an System.Collections.Generic.ICollection`1 containing the values in the System.Collections.Generic.IDictionary`2.
        /// </summary>
        public System.Collections.Generic.ICollection<object> Values
        {
            get { return map.Values; }
        }

        /// <summary>
        /// Indexer operation (read/write properties)
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public object this[string key]
        {
            // A stored null and a missing key both read as null here. Only ContainsKey tells them
            // apart.
            get {
                // .NET implementation is biased toward performance. Callers
                // must already know whether a property exists. We must mimic
                // the Java implementation, returning null for non-existent
                // properties, rather than throwing.
                try
                {
                    return map[key];
                }
                catch (KeyNotFoundException)
                {
                    return null;
                }
                }
            // Setting a key that already exists throws ArgumentException, because Add uses map.Add
            // and does not replace.
            set { Add(key, value); }
        }

        //
        // The following is the implementation of 
        //     System.Collections.Generic.ICollection<T>
        //  interface.
        //

        /// <summary>
        /// Adds an item to the System.Collections.Generic.ICollection`1.
        /// </summary>
        /// <param name="item">The object to add to the System.Collections.Generic.ICollection`1.</param>
        /// <exception cref="System.NotSupportedException">The System.Collections.Generic.ICollection`1 is read-only.</exception>
        public void Add(KeyValuePair<String, object> item)
        {
            // Goes through Add, so the type check and the byte-to-sbyte step apply here too.
            Add(item.Key, item.Value);
        }

        /// <summary>
        /// Removes all items from the System.Collections.Generic.ICollection`1.
        /// </summary>
        /// <exception cref="System.NotSupportedException">The System.Collections.Generic.ICollection`1 is read-only.</exception>
        public void Clear()
        {
            map.Clear();
        }

        /// <summary>
        /// Determines whether the System.Collections.Generic.ICollection`1 contains a specific value.
        /// </summary>
        /// <param name="item">The object to locate in the System.Collections.Generic.ICollection`1.</param>
        /// <returns>true if item is found in the System.Collections.Generic.ICollection`1; otherwise, false.</returns>
        public bool Contains(KeyValuePair<String, object> item)
        {
            // Key and value must both match. A byte item never matches, since Add stored that
            // value as sbyte and a boxed byte is not equal to a boxed sbyte.
            return map.Contains(item);
        }
        /// <summary>
        /// Copies to.
        /// </summary>
        /// <param name="array">An Array.</param>
        /// <param name="arrayIndex">Index of the array.</param>
        public void CopyTo(KeyValuePair<String, object>[] array, int arrayIndex)
        {
            map.CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// Gets the number of elements contained in the System.Collections.Generic.ICollection`1.
        /// </summary>
        /// <returns>
        /// The number of elements contained in the System.Collections.Generic.ICollection`1.
        /// </returns>
        public int Count
        {
            get { return map.Count; }
        }

        /// <summary>
        /// Gets a value indicating whether the map is read-only.
        /// </summary>
        public bool IsReadOnly
        {
            get { return map.IsReadOnly; }
        }

        /// <summary>
        /// Removes the first occurrence of a specific object from the System.Collections.Generic.ICollection`1.
        /// </summary>
        /// <param name="item">The object to remove from the System.Collections.Generic.ICollection`1.</param>
        /// <returns>
        /// true if item was successfully removed from the System.Collections.Generic.ICollection`1; otherwise, false. This method also returns false if item is not found in the original System.Collections.Generic.ICollection`1.
        /// </returns>
        public bool Remove(KeyValuePair<String, object> item)
        {
            return map.Remove(item);
        }

        //
        // The following is the implementation of 
        //     System.Collections.Generic.IEnumerable<T>
        //  interface.
        //

        /// <summary>
        /// Returns an enumerator that iterates through the collection.
        /// </summary>
        /// <returns>
        /// A System.Collections.Generic.IEnumerator`1 that can be used to iterate through the collection.
        /// </returns>
        public IEnumerator<KeyValuePair<String, object>> GetEnumerator() 
        {
            // Changing the map while this enumerator is in use makes the enumerator throw
            // InvalidOperationException.
            return map.GetEnumerator();
        }

        /// <summary>
        /// Returns an enumerator that iterates through the collection.
        /// </summary>
        /// <returns>
        /// A System.Collections.IEnumerator that can be used to iterate through the collection.
        /// </returns>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return map.GetEnumerator();
        }

        //
        // The following is the implementation of 
        //     BelnoRio.Messaging.Transport.IMarshalWritable
        //  interface.
        //

        /// <summary>
        /// Gets the marshal type code.
        /// </summary>
        /// <returns></returns>
        public int GetMarshalTypeCode()
        {
            return 0;
        }

        /// <summary>
        /// Marshals the specified mw.
        /// </summary>
        /// <param name="mw"></param>
        public void Marshal(IMarshalWriter mw)
        {
            // Layout: version flags, entry count, then for each entry a string tag with the key,
            // followed by a value tag with the value. Keys carry a tag because Unmarshal reads
            // them through ReadPrimitiveType.
            versionFlags.Marshal(mw);
            mw.WriteInt(map.Count);
            foreach (KeyValuePair<String, object> e in map)
            {
                mw.WriteShort(TYPESTRING);
                mw.WriteString(e.Key);
                // Each value matches one branch only. Any other type, such as decimal or a byte
                // copied in by the dictionary constructor, throws InvalidDataException after the
                // earlier entries have already been written.
                if (e.Value == null)
                {
                    mw.WriteShort(TYPENULL);
                }
                else
                    if (e.Value is System.String)
                    {
                        mw.WriteShort(TYPESTRING);
                        mw.WriteString((System.String)e.Value);
                    }
                    else
                        if (e.Value is System.Int32)
                        {
                            mw.WriteShort(TYPEINTEGER);
                            mw.WriteInt((System.Int32)e.Value);
                        }
                        else
                            if (e.Value is System.Int64)
                            {
                                mw.WriteShort(TYPELONG);
                                mw.WriteLong((System.Int64)e.Value);
                            }
                            else
                                if (e.Value is byte[])
                                {
                                    mw.WriteShort(TYPEBYTEARRAY);
                                    byte[] buf = (byte[])e.Value;
                                    // Length-prefixed. An empty array writes only the 0.
                                    mw.WriteInt(buf.Length);
                                    mw.Write(buf, 0, buf.Length);
                                }
                                else
                                    if (e.Value is System.Boolean)
                                    {
                                        mw.WriteShort(TYPEBOOLEAN);
                                        mw.WriteBoolean((System.Boolean)e.Value);
                                    }
                                    else
                                        if (e.Value is System.SByte)
                                        {
                                            mw.WriteShort(TYPEBYTE);
                                            mw.WriteByte((System.SByte)e.Value);
                                        }
                                        else
                                            if (e.Value is System.Int16)
                                            {
                                                mw.WriteShort(TYPESHORT);
                                                mw.WriteShort((System.Int16)e.Value);
                                            }
                                            else
                                                if (e.Value is System.Single)
                                                {
                                                    mw.WriteShort(TYPEFLOAT);
                                                    mw.WriteFloat((System.Single)e.Value);
                                                }
                                                else
                                                    if (e.Value is System.Double)
                                                    {
                                                        mw.WriteShort(TYPEDOUBLE);
                                                        mw.WriteDouble((System.Double)e.Value);
                                                    }
                                                    else
                                                        if (e.Value is System.Char)
                                                        {
                                                            mw.WriteShort(TYPECHARACTER);
                                                            mw.WriteChar((System.Char)e.Value);
                                                        }
                                                        else
                                                        {
                                                            throw new InvalidDataException("Invalid value jmsType " + e.Value.GetType().FullName + " found");
                                                        }
            }
        }

        /// <summary>
        /// Mirror marshall
        /// </summary>
        /// <param name="mr"></param>
        public void Unmarshal(IMarshalReader mr)
        {
            versionFlags.Unmarshal(mr);
            // Reads the count written by Marshal. Entries are added to whatever the map already
            // holds.
            int len = mr.ReadInt();
            while (len != 0)
            {
                // A tag other than TYPESTRING, or a value read as something other than a string,
                // makes this cast throw InvalidCastException. TYPENULL gives a null key, which
                // map.Add rejects.
                String key = (String)ReadPrimitiveType(mr);
                object value = ReadPrimitiveType(mr);
                // A key repeated in the stream makes map.Add throw ArgumentException, and the
                // entries read before it stay in the map.
                map.Add(key, value);
                len--;
            }
        }

        /// <summary>
        /// Reads primitive type
        /// </summary>
        /// <param name="mr"></param>
        /// <returns></returns>
        private object ReadPrimitiveType(IMarshalReader mr)
        {
            // The tag decides what follows. An unknown tag throws InvalidDataException with the
            // stream left just past the tag.
            short type = mr.ReadShort();
            switch (type)
            {
                case TYPENULL:
                    return null;
                case TYPESTRING:
                    return mr.ReadString();
                case TYPEBOOLEAN:
                    return mr.ReadBoolean();
                case TYPEINTEGER:
                    return mr.ReadInt();
                case TYPELONG:
                    return mr.ReadLong();
                case TYPEBYTE:
                    return mr.ReadByte();
                case TYPEBYTEARRAY:
                    int ba_len = mr.ReadInt();
                    // A negative length makes this allocation throw OverflowException.
                    byte[] buf = new byte[ba_len];
                    // Read may return fewer bytes than asked for, so this loops until ba_len bytes
                    // are in. A return of 0 or less means the stream ended: with 10 expected and 4
                    // read, the message says 6 bytes early.
                    for (int n, read = 0; read < ba_len; read += n)
                    {
                        if ((n = mr.Read(buf, read, ba_len - read)) <= 0)
                        {
                            throw new IllegalStateException("Byte array ends " + (ba_len - read) + " bytes early");
                        }
                    }
                    return buf;
                case TYPESHORT:
                    return mr.ReadShort();
                case TYPEFLOAT:
                    return mr.ReadFloat();
                case TYPEDOUBLE:
                    return mr.ReadDouble();
                case TYPECHARACTER:
                    return mr.ReadChar();
                default:
                    throw new InvalidDataException("Invalid value jmsType code " + type + " found");
            }
        }
    }
}
