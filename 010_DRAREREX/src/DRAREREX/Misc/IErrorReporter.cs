using System;

namespace DRAREREX.Misc
{
    /// <summary>
    /// Класс, определяющий объект, генерирующий события ошибок.
    /// </summary>
    public interface IErrorReporter
    {
        /// <summary>
        /// Событие генерируемое в случае возниконвения ошибки.
        /// </summary>
        event ContainingEventHandler<Exception> OnError;
    }
}
