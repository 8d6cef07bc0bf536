/*
 * Serializes objects of T to and from XML with XmlSerializer and can validate input against a
 * schema while reading. No exception escapes Serialize or Deserialize. Exceptions and validation
 * messages go to OnError, and the call returns false or null. XmlStringSerializer keeps the XML as
 * a string: Serialize stores it in XML, and the parameterless Deserialize reads it back.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;
using DRAREREX.Misc;

namespace DRAREREX.Serialization
{
    public class XmlValidatingSerializer<T> : IErrorReporter
        where T : class, new()
    {
        /// <summary>
        /// schemaName is a schema location passed to XmlSchemaSet.Add. Null or empty turns
        /// validation off.
        /// </summary>
        public XmlValidatingSerializer(string schemaName)
        {
            _schemaName = schemaName;
        }
        
        public bool Serialize(TextWriter w, T value)
        {
            try
            {
                serializer.Serialize(w, value);
                return true;
            }
            catch(Exception e) { Error(e); }
            return false;
        }

        public T Deserialize(TextReader r)
        {
            try
            {
                // Null settings make XmlReader.Create use its defaults, with no validation.
                XmlReaderSettings settings = null;
                if(!String.IsNullOrEmpty(_schemaName))
                {
                    settings = new XmlReaderSettings();
                    // Because a handler is attached, validation problems are reported through
                    // OnError instead of thrown. Reading continues, so an object can still be
                    // returned after errors were reported.
                    settings.ValidationEventHandler += validationEvent;
                    settings.ValidationType = ValidationType.Schema;
                    settings.Schemas.Add(null, _schemaName);
                }

                using(var reader = XmlReader.Create(r, settings))
                    return serializer.Deserialize(reader) as T;
            }
            catch(Exception e) { Error(e); }
            return null;
        }

        public event ContainingEventHandler<Exception> OnError;
        /// <summary>
        /// With no subscribers to OnError, errors are dropped silently.
        /// </summary>
        protected void Error(Exception e)
        {
            CSU.Call(this, OnError, e);
        }

        private void validationEvent(object sender, ValidationEventArgs e)
        {
            Error(new Exception(getErrorMessage(e)));
        }

        private XmlSerializer serializer
        {
            get
            {
                if(_serializer == null)
                    _serializer = new XmlSerializer(typeof(T));
                return _serializer;
            }
        }
        /// <summary>
        /// A static field in a generic class exists once per closed T. All instances for the same T
        /// share one XmlSerializer.
        /// </summary>
        private static XmlSerializer _serializer;
        private string _schemaName;
        private string getErrorMessage(ValidationEventArgs e)
        {
            if(e == null)
                return string.Empty;
            // Gives the message first, then the file, line and column on separate lines. Index 0
            // is the newline.
            return string.Format("{1}{0}File: {2}{0}Line: {3}{0}Column: {4}", Environment.NewLine, e.Message, e.Exception.SourceUri, e.Exception.LineNumber, e.Exception.LinePosition);
        }
    }
    public interface ISerializer<T>
    {
        bool Serialize(T value);
        T Deserialize();
    }

    /// <summary>
    /// Adds string storage to the validating serializer. The XML given to the constructor is what
    /// Deserialize reads, and XML holds the last output of Serialize.
    /// </summary>
    public class XmlStringSerializer<T>
        : XmlValidatingSerializer<T>
        , ISerializer<T>
        where T : class, new()
    {
        public XmlStringSerializer() : this(null, null) { }
        public XmlStringSerializer(string xml) : this(xml, null) { }
        public XmlStringSerializer(string xml, string schemaName) : base(schemaName) { _xml = xml; }
        public string XML { get { return _xml; } }

        /// <summary>
        /// Returns null if serialization fails. The error is lost because the temporary instance
        /// has no OnError subscriber.
        /// </summary>
        public static string ToXML(T value)
        {
            var s = new XmlStringSerializer<T>();
            s.Serialize(value);
            return s.XML;
        }

        public bool Serialize(T value)
        {
            // Cleared first, so a failed Serialize leaves XML null instead of the previous text.
            _xml = null;
            using(var w = new StringWriter())
            {
                if(Serialize(w, value))
                {
                    _xml = w.ToString();
                    return true;
                }
                return false;
            }
        }

        public T Deserialize()
        {
            // Null or empty XML returns null without raising OnError.
            if(!String.IsNullOrEmpty(_xml))
            {
                try
                {
                    using(var r = new StringReader(_xml))
                        return Deserialize(r);
                }
                catch(Exception e) { Error(e); }
            }
            return null;
        }

        private string _xml;
    }
}
