using System;


namespace DRAREREX.Misc
{
    /// <summary>
    /// Интерфейс для маршрутировщика ошибок.
    /// </summary>
    public interface IErrorReporter
    {
        /// <summary>
        /// Событие, в котоором уведомляется о проблеме.
        /// </summary>
        event ContainingEventHandler<Exception> OnError;
    }
}
