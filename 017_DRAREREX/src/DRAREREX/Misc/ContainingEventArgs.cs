using System;

namespace DRAREREX.Misc
{
    /// <summary>
    /// Аргументы с данными.
    /// </summary>
    public class ContainingEventArgs<T> : EventArgs
    {
        /// <summary>
        /// Конструктор.
        /// </summary>
        public ContainingEventArgs(T data)
        {
            Data = data;
        }

        /// <summary>
        /// Данные.
        /// </summary>
        public T Data { get; private set; }

        /// <summary>
        /// Строковое представление.
        /// </summary>
        public override string ToString()
        {
            // Throws NullReferenceException when Data is null, because there is no null check
            // before ToString.
            return Data.ToString();
        }
    }
}
