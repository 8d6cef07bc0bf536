namespace DRAREREX.Misc
{
    /// <summary>
    /// Обеспечивает события после обработки данных.
    /// </summary>
    /// <typeparam name="T">Тип данных.</typeparam>
	public class ContainingEventArgs<T> : System.EventArgs
	{
		/// <summary>
		/// Конструктор.
		/// </summary>
		/// <param name="data">Данные.</param>
		public ContainingEventArgs(T data) 
		{ 
			// Data is stored as given, null included, so ToString below throws when it was
			// constructed with null.
			Data = data; 
		}

		/// <summary>
        /// Данные.
		/// </summary>
        public T Data { get; private set; }

		/// <summary>
		/// Отобразить строковое представление.
		/// </summary>
		/// <returns>Строковое представление.</returns>
		public override string ToString() { return Data.ToString(); }
	}
}
