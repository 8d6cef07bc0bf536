using System;
using System.IO;
using System.Xml.Serialization;

namespace DRAREREX.Serialization
{
    /// <summary>
    /// Сериализатор объекта в строку(xml), и наоборот.
    /// </summary>
    /// <typeparam name="T">Тип сериализуемого, десериализуеомого объекта.</typeparam>
    public class XmlStringSerializer<T> : XmlValidatingSerializer<T>, ISerializer<T>
        where T : class, new()
    {
        /// <summary>
        /// Holds the last serialized or the given XML; null after a failed Serialize.
        /// </summary>
        private string _xml;

        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="XmlStringSerializer{T}"/>.
        /// </summary>
        public XmlStringSerializer() : this(null, null) { }

        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="XmlStringSerializer{T}"/>.
        /// </summary>
        /// <param name="xml">Сериализуемый, десериализуемый xml.</param>
        public XmlStringSerializer(string xml)
            : this(xml, null)
        {
        }

        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="XmlStringSerializer{T}"/>.
        /// </summary>
        /// <param name="xml">Сериализуемый, десериализуемый xml.</param>
        /// <param name="schemaName">Имя файла со схемой xml документа.</param>
        public XmlStringSerializer(string xml, string schemaName)
            : base(schemaName)
        {
            _xml = xml;
        }

        /// <summary>
        /// Получает текущий xml.
        /// </summary>
        public string XML
        {
            get { return _xml; }
        }

        /// <summary>
        /// Сериализует, указанный объект, в строку xml.
        /// </summary>
        /// <param name="value">Сериализуемый объект.</param>
        /// <returns>Строка xml.</returns>
        public static string ToXML(T value)
        {
            // A fresh instance has no error subscribers, so a failure is silent and null is
            // returned.
            XmlStringSerializer<T> ser = new XmlStringSerializer<T>();
            ser.Serialize(value);

            return ser.XML;
        }

        /// <summary>
        /// Сериализует указанный объект в строку xml.
        /// </summary>
        /// <param name="value">Сериализуемый объект.</param>
        /// <returns>true - если сериализация проведена успешно; false - в противном случае.</returns>
        public bool Serialize(T value)
        {
            // Cleared first so a failure never leaves XML from an earlier call.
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

        /// <summary>
        /// Десериализует текущий xml в объект.
        /// </summary>
        /// <returns>Десериализованный объект.</returns>
        public T Deserialize()
        {
            // Null or empty XML returns null without raising OnError.
            if (!string.IsNullOrEmpty(_xml))
            {
                try
                {
                    using (StringReader r = new StringReader(_xml))
                    {
                        return Deserialize(r);
                    }
                }
                catch (Exception e) { Error(e); }
            }

            return default(T);
        }
    }
}
