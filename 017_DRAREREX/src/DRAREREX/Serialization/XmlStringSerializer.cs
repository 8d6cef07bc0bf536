using System;
using System.IO;

namespace DRAREREX.Serialization
{
    /// <summary>Класс реализует сериализацию в строку и десериализацию из строки.</summary>
    public class XmlStringSerializer<T> : XmlValidatingSerializer<T>, ISerializer<T> where T : class, new()
    {
        //------------------------------------------------------------------------------------
        /// <summary>Конструктор сериализатора.</summary>
        public XmlStringSerializer() : this(null, null) { }

        //------------------------------------------------------------------------------------
        /// <summary>Конструктор сериализатора.</summary>
        /// <param name="xml">XML данные.</param>
        public XmlStringSerializer(string xml) : this(xml, null) { }

        //------------------------------------------------------------------------------------
        /// <summary>Конструктор сериализатора.</summary>
        /// <param name="xml">XML данные.</param>
        /// <param name="schemaName">Имя файла со схемой данных.</param>
        public XmlStringSerializer(string xml, string schemaName) : base(schemaName)
        {
            // xml is the input for Deserialize(). Serialize(T) overwrites it with its output.
            _xml = xml;
        }

        //------------------------------------------------------------------------------------
        // interface ISerializer<T>
        //------------------------------------------------------------------------------------
        /// <summary>XML данные.</summary>
        public string XML { get { return _xml; } }

        //------------------------------------------------------------------------------------
        /// <summary>Создать XML строку на основе указанного объекта.</summary>
        /// <param name="value">Объект.</param>
        /// <returns>XML строка.</returns>
        public static string ToXML(T value)
        {
            // The object uses no schema, so only serialization happens here. Failures are lost
            // because nobody subscribes to OnError, and the result is then null.
            var serializer = new XmlStringSerializer<T>();
            serializer.Serialize(value);
            return serializer.XML;
        }

        //------------------------------------------------------------------------------------
        /// <summary>Сериализовать в строку.</summary>
        /// <param name="value">Сериализуемый объект.</param>
        /// <returns>Если операция проходит успешно, то возвращается TRUE
        /// и текстовые данные будут доступны при И обращении <see cref="XmlStringSerializer{T}.XML"/>.
        /// В ином случае возвращается FALSE.</returns>
        public bool Serialize(T value)
        {
            // Cleared first so that a failed attempt never leaves earlier output in XML.
            _xml = null;
            using (var tw = new StringWriter())
                if (Serialize(tw, value))
                {
                    _xml = tw.ToString();
                    return true;
                }
            return false;
        }

        //------------------------------------------------------------------------------------
        /// <summary>Десериализовать из строки.</summary>
        /// <returns>Возвращает десериализованный объект. 
        /// В случае если десериализация завершилась неудачно возвращается NULL.</returns>
        public T Deserialize()
        {
            // Null or empty XML returns null without raising OnError.
            if (!String.IsNullOrEmpty(_xml))
            {
                try
                {
                    using (var reader = new StringReader(_xml))
                        return Deserialize(reader);
                }
                catch (Exception e)
                {
                    // The inner Deserialize(TextReader) already catches its own errors, so this
                    // catch only sees errors from creating the reader.
                    Error(e);
                }
            }
            return null;
        }

        private string _xml;
    }
}
