using System.Xml.Schema;
using System.Xml.Serialization;

namespace DRAREREX.Serialization
{
    /// <summary>
    /// Serializes to and from an XML string held by the implementation.
    /// </summary>
    public interface ISerializer<T>
    {
        /// <summary>
        /// Сериализует указанный объект в строку xml.
        /// </summary>
        /// <param name="value">Сериализуемый объект.</param>
        /// <returns>true - если сериализация проведена успешно; false - в противном случае.</returns>
        bool Serialize(T value);

        /// <summary>
        /// Десериализует текущий xml в объект.
        /// </summary>
        /// <returns>Десериализованный объект.</returns>
        T Deserialize();
    }
}
