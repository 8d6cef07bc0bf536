namespace DRAREREX.Misc
{
    /// <summary>
    /// Обеспечивает события обработки данных.
    /// </summary>
    /// <typeparam name="T">Тип данных.</typeparam>
    public delegate void ContainingEventHandler<T>(object sender, ContainingEventArgs<T> e);

    /// <summary>
    /// Представляет посредника обработки данных.
    /// </summary>
    public interface IErrorReporter
	{
		/// <summary>
		/// Обрабатывает события.
		/// </summary>
        event ContainingEventHandler<System.Exception> OnError;
	}
}
