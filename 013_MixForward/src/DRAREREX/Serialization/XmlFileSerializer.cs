using System;
using System.IO;

namespace DRAREREX.Serialization
{
    /// <summary>
    /// Сериализатор объекта в файл(xml), и наоборот.
    /// </summary>
    /// <typeparam name="T">Тип сериализуемого, десериализуеомого объекта.</typeparam>
    public class XmlFileSerializer<T> : XmlValidatingSerializer<T>, ISerializer<T>
        where T : class, new()
    {
        private string _fileName;

        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="XmlFileSerializer{T}"/>.
        /// </summary>
        /// <param name="fileName">Имя файла xml.</param>
        public XmlFileSerializer(string fileName)
            : this(fileName, null)
        {
        }

        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="XmlFileSerializer{T}"/>.
        /// </summary>
        /// <param name="fileName">Имя файла xml.</param>
        /// <param name="schemaName">Имя файла со схемой xml документа.</param>
        public XmlFileSerializer(string fileName, string schemaName)
            : base(schemaName)
        {
            _fileName = fileName;
        }

        /// <summary>
        /// Сериализует указанный объект в файл.
        /// </summary>
        public bool Serialize(T value)
        {
            try
            {
                using (StreamWriter w = new StreamWriter(_fileName))
                {
                    return Serialize(w, value);
                }
            }
            catch (Exception e) { Error(e); }

            return false;
        }

        /// <summary>
        /// Десериализует файл в объект; null, если файл не прочитан.
        /// </summary>
        public T Deserialize()
        {
            try
            {
                using (StreamReader r = new StreamReader(_fileName))
                {
                    return Deserialize(r);
                }
            }
            catch (Exception e) { Error(e); }

            return default(T);
        }
    }
}
