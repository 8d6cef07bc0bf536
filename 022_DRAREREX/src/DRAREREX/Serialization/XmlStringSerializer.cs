/*
 * Turns an object into an XML string kept in the instance and reads that string back. When a
 * schema name is given, the base class validates on reading. Deserialize reads whichever string is
 * held, whether from the constructor or the last Serialize. Failures go out through the inherited
 * OnError event and show up as false or null instead of exceptions.
 */
using System;
using System.IO;

namespace DRAREREX.Serialization
{
    public interface ISerializer<T>
    {
        bool Serialize(T value);
        T Deserialize();
    }

    public class XmlStringSerializer<T> : XmlValidatingSerializer<T>, ISerializer<T> where T : class, new()
    {
        private string _xml;

        public XmlStringSerializer()
            : this(null, null)
        {
        }

        public XmlStringSerializer(string xml)
            : this(xml, null)
        {
        }

        public XmlStringSerializer(string xml, string schemaName)
            : base(schemaName)
        {
            _xml = xml;
        }

        public string XML
        {
            get { return _xml; }
        }

        public static string ToXML(T value)
        {
            // This instance has no OnError subscriber, so a failure just yields null.
            XmlStringSerializer<T> serializer = new XmlStringSerializer<T>();
            serializer.Serialize(value);
            return serializer.XML;
        }

        public bool Serialize(T value)
        {
            // Cleared first so a failed call leaves XML null rather than the earlier text.
            _xml = null;
            using (StringWriter w = new StringWriter())
            {
                if (Serialize(w, value))
                {
                    _xml = w.ToString();
                    return true;
                }
                return false;
            }
        }

        public T Deserialize()
        {
            // A null or empty string returns null without raising OnError.
            if (!string.IsNullOrEmpty(_xml))
            {
                try
                {
                    using (StringReader r = new StringReader(_xml))
                    {
                        return Deserialize(r);
                    }
                }
                catch (Exception e)
                {
                    Error(e);
                }
            }
            return null;
        }
    }
}
