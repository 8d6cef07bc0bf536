using System;

namespace DRAREREX.Misc
{
    /// <summary>
    /// <see cref="EventArgs"/> с пакетом данных.
    /// </summary>
    /// <typeparam name="T">Тип пакета данных.</typeparam>
    public class ContainingEventArgs<T> : EventArgs
    {
        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="ContainingEventArgs{T}"/>.
        /// </summary>
        /// <param name="data">Пакет данных.</param>
        public ContainingEventArgs(T data)
        {
            // Data may be null; ToString then throws NullReferenceException.
            Data = data;
        }

        /// <summary>
        /// Получает пакет данных.
        /// </summary>
        public T Data { get; private set; }

        /// <summary>
        /// Возвращает строковое представление объекта. <see cref="System.Object.ToString()"/>
        /// </summary>
        /// <returns>Строковое представление объекта.</returns>
        public override string ToString()
        {
            // Throws NullReferenceException when Data is null.
            return this.Data.ToString();
        }
    }
}
