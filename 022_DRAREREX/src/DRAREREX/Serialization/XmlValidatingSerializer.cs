/*
 * Wraps XmlSerializer for T so that writing and reading report failures through the OnError event
 * instead of throwing, returning false or null. When a schema name is set, reading validates
 * against it. Each validation problem becomes its own OnError event carrying message, source and
 * position. With a handler attached the reader keeps going, so Deserialize can still return an
 * object after validation errors.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using DRAREREX.Misc;

namespace DRAREREX.Serialization
{
    public class XmlValidatingSerializer<T> : IErrorReporter where T : class, new()
    {
        private string _schemaName;
        /// <summary>
        /// Static in a generic class, so one XmlSerializer per T is built on first use and shared
        /// by all instances of that T.
        /// </summary>
        private static XmlSerializer _serializer = null;
        private ContainingEventHandler<Exception> _errorEvent;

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
            catch (Exception e)
            {
                Error(e);
            }
            return false;
        }

        public T Deserialize(TextReader r)
        {
            try
            {
                // Null settings give XmlReader.Create its defaults, meaning no validation.
                XmlReaderSettings settings = null;
                if (!String.IsNullOrEmpty(_schemaName))
                {
                    settings = new XmlReaderSettings();
                    settings.ValidationEventHandler += validationEvent;
                    settings.ValidationType = ValidationType.Schema;
                    // A null namespace takes the schema's own target namespace; the name is loaded
                    // as a location.
                    settings.Schemas.Add(null, _schemaName);
                }

                using (XmlReader reader = XmlReader.Create(r, settings))
                {
                    return serializer.Deserialize(reader) as T;
                }
            }
            catch (Exception e)
            {
                Error(e);
            }
            return null;
        }

        public event ContainingEventHandler<Exception> OnError
        {
            add { _errorEvent += value; }
            remove { _errorEvent -= value; }
        }

        protected void Error(Exception e)
        {
            // With no subscriber the exception is dropped.
            CSU.Call(this, _errorEvent, e);
        }

        void validationEvent(object sender, ValidationEventArgs e)
        {
            Error(new Exception(getErrorMessage(e)));
        }

        string getErrorMessage(ValidationEventArgs e)
        {
            if (e == null)
                return String.Empty;
            // {0} is the newline, so the text is the message followed by File, Line and Column on
            // lines of their own.
            return String.Format("{1}{0}File: {2}{0}Line: {3}{0}Column: {4}",
                                 Environment.NewLine,
                                 e.Message,
                                 e.Exception.SourceUri,
                                 e.Exception.LineNumber,
                                 e.Exception.LinePosition);
        }

        private XmlSerializer serializer
        {
            get
            {
                if (_serializer == null)
                {
                    _serializer = new XmlSerializer(typeof(T));
                }
                return _serializer;
            }
        }
    }
}
