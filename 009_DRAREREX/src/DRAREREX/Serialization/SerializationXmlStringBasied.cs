using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;

namespace DRAREREX.Serialization
{
    /// <summary>
    /// Реализация сериализации в XML.
    /// <para>Позволяет применять механизмы контроля при сериализации/десериализации.</para>
    /// </summary>
    /// <typeparam name="T">Тип сериализуемого/десериализуемого объекта.</typeparam>
    public class XmlValidatingSerializer<T> : Misc.IErrorReporter where T : class, new()
    {
        /// <summary>
        /// Сериализатор.
        /// </summary>
        static XmlSerializer _serializer;

        /// <summary>
        /// Сериализатор.
        /// </summary>
        XmlSerializer serializer
        {
            get
            {
                // The serializer is static per closed generic type, so all instances for the same
                // T share one; the lazy check is not locked, so two threads may each build one.
                if (_serializer == null)
                {
                    _serializer = new System.Xml.Serialization.XmlSerializer(typeof(T));
                }
                return _serializer;
            }
        }

        /// <summary>
        /// Ссылка на схему.
        /// </summary>
        string _schemaName;

        /// <summary>
        /// Конструктор.
        /// </summary>
        public XmlValidatingSerializer(string schemaName)
        {
            _schemaName = schemaName;
        }

        /// <summary>
        /// Сериализация объекта в поток.
        /// </summary>
        /// <param name="w">Поток.</param>
        /// <param name="value">Объект.</param>
        /// <returns>Статус сериализации.</returns>
        public bool Serialize(TextWriter w, T value)
        {
            // Failures are reported through OnError and turned into a false result, so this method
            // never throws to its caller.
            try
            {
                serializer.Serialize(w, value);
                return true;
            }
            catch(Exception e)
            {
                Error(e);
            }
            return false;
        }

        /// <summary>
        /// Десериализация объекта из потока.
        /// </summary>
        /// <param name="r">Поток.</param>
        /// <returns>Объект.</returns>
        public T Deserialize(TextReader r)
        {
            try
            {
                XmlReaderSettings settings = null;
                // With no schema name, settings stay null and the reader does no schema
                // validation.
                if (!string.IsNullOrEmpty(_schemaName))
                {
                    settings = new XmlReaderSettings();
                    // Validation problems go to the handler instead of throwing, so a document
                    // that breaks the schema can still deserialize and return an object.
                    settings.ValidationEventHandler += new ValidationEventHandler(validationEvent);
                    settings.ValidationType = ValidationType.Schema;
                    // The schema name is used as a location to load the schema from, resolved when
                    // it is added here.
                    settings.Schemas.Add(null, _schemaName);
                }
                using (XmlReader xmlR = XmlReader.Create(r, settings))
                {
                    // The as cast turns a root of the wrong type into null instead of an
                    // exception.
                    return serializer.Deserialize(xmlR) as T;
                }
            }
            catch(Exception e)
            {
                Error(e);
            }
            // Null is the single failure signal; the actual cause is delivered only through
            // OnError.
            return null;
        }

        /// <summary>
        /// Обработка событий.
        /// </summary>
        public event Misc.ContainingEventHandler<Exception> OnError;

        /// <summary>
        /// Вызов события OnError.
        /// </summary>
        /// <param name="e">Информация об ошибке.</param>
        protected void Error(Exception e)
        {
            Misc.CSU.Call(this, OnError, e);
        }

        /// <summary>
        /// Обработчик события ошибки.
        /// </summary>
        /// <param name="sender">Отправитель.</param>
        /// <param name="e">Параметры.</param>
        void validationEvent(object sender, ValidationEventArgs e)
        {
            Error(new Exception(getErrorMessage(e)));
        }

        /// <summary>
        /// Сообщение ошибки.
        /// </summary>
        /// <param name="e">Параметры ошибки.</param>
        /// <returns>Сообщение об ошибке.</returns>
        string getErrorMessage(ValidationEventArgs e)
        {
            if (e == null) return string.Empty;
            // Argument 1 is the message and 0 the line break, so the output reads e.g. "message",
            // then "File: x", "Line: 3", "Column: 7" on separate lines.
            return string.Format("{1}{0}File: {2}{0}Line: {3}{0}Column: {4}",
                Environment.NewLine, e.Message, e.Exception.SourceUri,
                e.Exception.LineNumber, e.Exception.LinePosition);
        }
    }
 
    /// <summary>
    /// Реализация сериализации объекта.
    /// </summary>
    /// <typeparam name="T">Тип сериализуемого объекта.</typeparam>
    public class XmlStringSerializer<T> : XmlValidatingSerializer<T>, ISerializer<T>
		where T : class, new()
    {
		#region Конструкторы

        /// <summary>
        /// Конструктор.
        /// </summary>
        public XmlStringSerializer() : this(null, null) { }

        /// <summary>
        /// Конструктор.
        /// </summary>
        public XmlStringSerializer(string xml) : this(xml, null) { }

        /// <summary>
        /// Конструктор.
        /// </summary>
        public XmlStringSerializer(string xml, string schemaName) : base(schemaName)
        {
            // Xml supplied here is kept for a later Deserialize; Serialize overwrites it.
            _xml = xml;
        }
        #endregion

        #region Свойства
        /// <summary>
        /// Строковое представление.
        /// </summary>
        public string XML { get { return _xml; } }
        #endregion

        #region Методы
        /// <summary>
        /// Cериализует объект в строку.
        /// </summary>
        /// <param name="value">Объект для сериализации.</param>
        /// <returns>Строка, содержащая сериализованный объект.</returns>
        public static string ToXML(T value)
        {
            //
            // Инициализация.
            //
            XmlStringSerializer<T> serializer = new XmlStringSerializer<T>();
            
            //
            // Сериализация.
            //
            serializer.Serialize(value);

            //
            // Результат.
            //
            return serializer.XML;
        }

        /// <summary>
        /// Cериализовать объект в строковое представление.
        /// </summary>
        /// <param name="value">Объект.</param>
        /// <returns>Статус сериализации.</returns>
        public bool Serialize(T value)
        {
            //
            // Инициализация.
            //
            _xml = null;

            //
            // Сериализация в поток.
            //
            using (StringWriter w = new StringWriter())
            {
                // On failure _xml stays null, because it was cleared before writing, so XML never
                // holds a stale result.
                if (Serialize(w, value))
                {
                    //
                    // Результат.
                    //
                    _xml = w.ToString();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Десериализация объекта.
        /// </summary>
        /// <returns>Объект.</returns>
        public T Deserialize()
        {
            // Null or empty text returns null without raising OnError.
            if (!string.IsNullOrEmpty(_xml))
            {
                try
                {
                    using (StringReader r = new StringReader(_xml))
                    {
                        return Deserialize(r);
                    }
                }
                catch(Exception e)
                {
                    Error(e);
                }
            }
            return null;
        }
        #endregion

        #region Поля
        /// <summary>
        /// Строковое представление.
        /// </summary>
        string _xml;
        #endregion

    } // class XmlStringSerializer<T>
} // namespace DRAREREX.Serialization
