using System;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

using DRAREREX.Misc;

namespace DRAREREX.Serialization
{
    /// <summary>
    /// Сериализатор объекта в xml, и наоборот.
    /// </summary>
    /// <typeparam name="T">Тип сериализуемого, десериализуеомого объекта.</typeparam>
    public class XmlValidatingSerializer<T> : IErrorReporter
        where T : class, new()
    {
        private string _schemaName; 
        /// <summary>
        /// Static per closed type T, so all instances share one XmlSerializer, which is costly to
        /// build.
        /// </summary>
        private static XmlSerializer _serializer;

        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="XmlValidatingSerializer{T}"/>.
        /// </summary>
        /// <param name="schemaName">Имя файла со схемой xml документа.</param>
        public XmlValidatingSerializer(string schemaName)
        {
            _schemaName = schemaName;
        }

        private XmlSerializer serializer
        {
            get
            {
                // Lazy creation is not locked; two threads may each build one, and the last
                // assignment is kept.
                if (_serializer == null)
                {
                    _serializer = new XmlSerializer(typeof(T));
                }

                return _serializer;
            }
        }

        /// <summary>
        /// Сериализует указанный объект в xml.
        /// </summary>
        /// <param name="w">Выходной поток xml.</param>
        /// <param name="value">Сериализуемый объект.</param>
        /// <returns>true - если сериализация проведена успешно; false - в противном случае.</returns>
        public bool Serialize(TextWriter w, T value)
        {
            try
            {
                serializer.Serialize(w, value);
                return true;
            }
            catch (Exception e) { Error(e); }

            return false;
        }

        /// <summary>
        /// Десериализует входной xml в объект.
        /// </summary>
        /// <param name="r">Входной поток xml.</param>
        /// <returns>Десериализованный объект.</returns>
        public T Deserialize(TextReader r)
        {
            try
            {
                XmlReaderSettings readerSettings = null;

                // Если задана схема для xml, устанавливаем ручную валидацию входного xml
                // по схеме.
                if (!string.IsNullOrEmpty(_schemaName))
                {
                    readerSettings = new XmlReaderSettings();
                    // With a handler set, schema errors go to OnError and reading goes on instead
                    // of throwing.
                    readerSettings.ValidationEventHandler += validationEvent;
                    readerSettings.ValidationType = ValidationType.Schema;
                    readerSettings.Schemas.Add(null, _schemaName);
                }

                using (XmlReader reader = XmlReader.Create(r, readerSettings))
                {
                    // A document of another type gives null through the as cast.
                    return serializer.Deserialize(reader) as T;
                }
            }
            catch (Exception e) { Error(e); }

            return default(T);
        }

        /// <summary>
        /// Событие, сигнализирующее об ошибках сериализации, десериализации.
        /// </summary>
        public event ContainingEventHandler<Exception> OnError;

        /// <summary>
        /// Генерирует событие OnError.
        /// </summary>
        protected void Error(Exception e)
        {
            // Runs synchronously; with no subscribers the error is dropped.
            CSU.Call(this, OnError, e);
        }

        /// <summary>
        /// Генерирует сообщние об ошибке при обнаружении несоответствия входного
        /// xml схеме, заданной в конструкторе <see cref="XmlValidatingSerializer&lt;T&gt;.XmlValidatingSerializer"/>.
        /// </summary>
        /// <param name="sender">Источник, вызвавший событие.</param>
        /// <param name="e">Данные события.</param>
        private void validationEvent(object sender, ValidationEventArgs e)
        {
            Error(new Exception(getErrorMessage(e)));
        }

        private string getErrorMessage(ValidationEventArgs e)
        {
            if (e == null)
            {
                // Only a null argument gives an empty message; a null e.Exception would throw.
                return string.Empty;
            }

            return
                string.Format(
                    "{1}{0}File: {2}{0}Line: {3}{0}Column: {4}",
                    Environment.NewLine,
                    e.Message,
                    e.Exception.SourceUri,
                    e.Exception.LineNumber,
                    e.Exception.LinePosition);
        }
    }
}
