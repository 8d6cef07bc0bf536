using System;

namespace DRAREREX.Misc
{
    /// <summary>
    /// Класс - хелпер для работы с исключениями.
    /// </summary>
    public static class ExceptionHelper
    {
        /// <summary>
        /// Преобразование исключения в строку.
        /// </summary>
        /// <param name="ex">Исключение</param>
        /// <returns>Строковое представление</returns>
        public static string ToString(Exception ex)
        {
            // Joins the messages of the whole chain from outermost to innermost, each followed by
            // a newline. For a null exception the result is an empty string.
            string result = String.Empty;
            for (; ex != null; ex = ex.InnerException)
                result += ex.Message + Environment.NewLine;
            return result;
        }

        /// <summary>
        /// Трассировка исключения.
        /// </summary>
        /// <param name="ex">Исключение</param>
        public static void Trace(Exception ex)
        {
            System.Diagnostics.Trace.TraceError(ToString(ex));
        }

        /// <summary>
        /// Внутреннее исключение.
        /// </summary>
        /// <param name="ex">Общее исключение</param>
        /// <returns>Внутреннее исключение</returns>
        public static Exception InnerException(Exception ex)
        {
            // Walks down to the deepest inner exception. ex must not be null; an exception with no
            // inner one is returned as is.
            for (; ex.InnerException != null; ex = ex.InnerException)
                ;
            return ex;
        }
    }
}
