using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;
using DRAREREX.Misc;

namespace DRAREREX.Serialization
{
    /// <summary>Класс реализует сериализацию с возможностью проверки на соответствие схеме. 
	/// Если задано имя файла схемы, то в процессе десериализации будет происходить проверка 
	/// данных. В случае если данные не соответствуют схеме вызывается событие об ошибке.</summary>
    public class XmlValidatingSerializer<T> : IErrorReporter where T : class, new()
    {
        //------------------------------------------------------------------------------------
        /// <summary>Конструктор сериализатора.</summary>
        /// <param name="schemaName">Имя файла со схемой данных.</param>
        public XmlValidatingSerializer(string schemaName)
        {
            // A null or empty name turns off schema validation during deserialization.
            _schemaName = schemaName;
        }

        //------------------------------------------------------------------------------------
        /// <summary>Сериализовать указанные данные.</summary>
        /// <param name="w">Поток в который нужно записать данные.</param>
        /// <param name="value">Сериализуемый объект.</param>
        /// <returns>Возвращает TRUE если данные успешно записаны, FALSE в ином случае.</returns>
        public bool Serialize(TextWriter w, T value)
        {
            // Failures never propagate. They are raised through OnError and reported as false.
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

        //------------------------------------------------------------------------------------
        /// <summary>Десериализовать данные из указанного источника.</summary>
        /// <param name="r">Источник данных.</param>
        /// <returns>Возвращает десериализованный объект. 
        /// В случае если данные некорректны будет возвращен NULL.</returns>
        public T Deserialize(TextReader r)
        {
            try
            {
                XmlReaderSettings settings = null;
                if (!String.IsNullOrEmpty(_schemaName))
                {
                    settings = new XmlReaderSettings();
                    // Schema violations go to the handler and do not throw. Reading goes on, so a
                    // non-conforming document can still produce an object after the errors are
                    // reported.
                    settings.ValidationEventHandler += validationEvent;
                    settings.ValidationType = ValidationType.Schema;
                    // The target namespace is taken from the schema file itself, and a missing or
                    // invalid file throws into the catch below.
                    settings.Schemas.Add(null, _schemaName);
                }
                // When settings is null, XmlReader.Create uses default settings with no
                // validation.
                using (var xr = XmlReader.Create(r, settings))
                    return serializer.Deserialize(xr) as T;
            }
            catch (Exception e)
            {
                Error(e);
            }
            return null;
        }

        //------------------------------------------------------------------------------------
        /// <summary>Обработчик события возникновения ошибки при выполнении перации сериализации.</summary>
        public event ContainingEventHandler<Exception> OnError;

        //------------------------------------------------------------------------------------
        /// <summary>Вызвать событие об ошибке при обработки данных.</summary>
        /// <param name="e">Исключение.</param>
        protected void Error(Exception e)
        {
            CSU.Call(this, OnError, e);
        }

        //------------------------------------------------------------------------------------
        private void validationEvent(object sender, ValidationEventArgs e)
        {
            // Each validation problem raises its own OnError call, so one document can report
            // several errors.
            Error(new Exception(getErrorMessage(e)));
        }

        //------------------------------------------------------------------------------------
        private string getErrorMessage(ValidationEventArgs e)
        {
            if (e == null)
                return String.Empty;
            // The message comes first and then the location. Index 0 is the newline used as the
            // separator.
            return string.Format("{1}{0}File: {2}{0}Line: {3}{0}Column: {4}",
                 Environment.NewLine, e.Message, e.Exception.SourceUri, e.Exception.LineNumber, e.Exception.LinePosition);
        }

        //------------------------------------------------------------------------------------
        private XmlSerializer serializer
        {
            get
            {
                // The XmlSerializer is built once per closed generic type T. Building it is
                // expensive, so it is cached in a static field that all instances share.
                if (_serializer == null)
                    _serializer = new XmlSerializer(typeof(T));
                return _serializer;
            }
        }

        //------------------------------------------------------------------------------------
        private string _schemaName;
        /// <summary>
        /// Static per T, so it is shared by all instances and schemas of the same T. The lazy check
        /// has no lock.
        /// </summary>
        private static XmlSerializer _serializer;
    }
}
