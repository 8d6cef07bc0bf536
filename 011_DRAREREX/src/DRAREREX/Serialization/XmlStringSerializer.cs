/*
 * Turns objects of type T into XML and back with XmlSerializer, and can check incoming XML against
 * an XSD schema. XmlValidatingSerializer does the work over a TextWriter or TextReader. It reports
 * every exception and every schema violation through its OnError event and returns false or null
 * instead of throwing. XmlStringSerializer adds an in-memory string: Serialize fills the XML
 * property, and Deserialize reads it back through the base reader-based method.
 */
using System;
using System.IO;
using System.Xml.Schema;
using DRAREREX.Misc;
using System.Xml.Serialization;
using System.Xml;

namespace DRAREREX.Serialization
{
    /// <summary>
    /// Сериализация объекта в строку XML.
    /// </summary>
    public interface ISerializer<T>
    {
        bool Serialize(T value);
        T Deserialize();
    }

    /// <summary>
    /// Сериализация объекта в строку XML, а также с ее проверкой относительно схемы XSD.
    /// </summary>
    public class XmlValidatingSerializer<T> : IErrorReporter where T : class, new()
    {
        public XmlValidatingSerializer(string schemaName)
        {
            // A null or empty schema name turns validation off in Deserialize.
            _schemaName = schemaName;
        }

        public bool Serialize(TextWriter w, T value)
        {
            try
            {
                serializer.Serialize(w, value);
                return true;
            }
            catch (Exception ex)
            {
                Error(ex);
            }
            return false;
        }

        public T Deserialize(TextReader r)
        {
            try
            {
                XmlReaderSettings settings = null;

                // Validation settings are built only when a schema name is present. Otherwise
                // XmlReader.Create gets null settings and uses its defaults.
                if (!string.IsNullOrEmpty(_schemaName))
                {
                    settings = new XmlReaderSettings();
                    // With a handler attached, schema errors are reported to it and do not stop
                    // reading. A document that fails validation can still come back as an object.
                    settings.ValidationEventHandler += new ValidationEventHandler(validationEvent);
                    settings.ValidationType = ValidationType.Schema;
                    // A null target namespace makes the reader take it from the schema that is
                    // loaded from _schemaName.
                    settings.Schemas.Add(null, _schemaName);
                }

                using (XmlReader xr = XmlReader.Create(r, settings))
                {
                    // The "as" cast gives null when the root maps to some other type.
                    return serializer.Deserialize(xr) as T;
                }
            }
            catch (Exception ex)
            {
                Error(ex);
            }

            return null;
        }

        public event ContainingEventHandler<Exception> OnError;

        protected void Error(Exception e)
        {
            CSU.Call(this, OnError, e);
        }

        /// <summary>
        /// Обработчик события ошибки проверки схемы XML.
        /// </summary>
        private void validationEvent(object sender, ValidationEventArgs e)
        {
            Error(new Exception(getErrorMessage(e)));
        }

        /// <summary>
        /// Подготавливает строку с информацией об ошибке.
        /// </summary>
        private string getErrorMessage(ValidationEventArgs e)
        {
            if (e == null) return string.Empty;
            // The message is laid out as four lines: the message, then "File:", "Line:" and
            // "Column:" followed by the source URI, line number and line position.
            return string.Format("{1}{0}File: {2}{0}Line: {3}{0}Column: {4}", Environment.NewLine, e.Message, e.Exception.SourceUri, e.Exception.LineNumber, e.Exception.LinePosition);
        }

        /// <summary>
        /// Возвращает сериализатор.
        /// </summary>
        private XmlSerializer serializer
        {
            get
            {
                // The serializer is created on first use and then reused. Because _serializer is
                // static in a generic class, each T gets one instance, shared by every serializer
                // object for that T.
                if (_serializer == null)
                    _serializer = new XmlSerializer(typeof(T));
                return _serializer;
            }
        }

        private string _schemaName;
        private static XmlSerializer _serializer;
    }

    /// <summary>
    /// Serializes to and from a string held in _xml. It can be given XML to read at construction or
    /// receive XML from Serialize.
    /// </summary>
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

        public string XML { get { return _xml; } }

        public static string ToXML(T value)
        {
            XmlStringSerializer<T> serializer = new XmlStringSerializer<T>();
            // The new instance has no OnError subscriber, so a failure is invisible here and XML
            // stays null.
            serializer.Serialize(value);
            return serializer.XML;
        }

        public bool Serialize(T value)
        {
            // _xml is cleared first, so after a failed Serialize the XML property returns null and
            // not stale text.
            _xml = null;
            using (StringWriter sw = new StringWriter())
            {
                if (Serialize(sw, value))
                {
                    _xml = sw.ToString();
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
                    using (StringReader sr = new StringReader(_xml))
                    {
                        return Deserialize(sr);
                    }
                }
                catch (Exception ex)
                {
                    Error(ex);
                }
            }
            return null;
        }
    }
}
