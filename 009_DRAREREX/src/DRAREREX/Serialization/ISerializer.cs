namespace DRAREREX.Serialization
{
    /// <summary>
    /// Инкапсулирует сериализацию и десериализацию данных.
    /// </summary>
    /// <typeparam name="T">Тип сериализуемых/десериализуемых данных.</typeparam>
    public interface ISerializer<T>
    {
        /// <summary>
        /// Сериализовать данные.
        /// </summary>
        /// <param name="value">Данные.</param>
        /// <returns>Статус сериализации.</returns>
        bool Serialize(T value);

        /// <summary>
        /// Десериализация данных.
        /// </summary>
        /// <returns>Данные.</returns>
        T Deserialize();
    }
}
