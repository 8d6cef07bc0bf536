using System.Collections.Generic;

namespace ForwardContracts
{
    /// <summary>
    /// Интерфейс для ответных исходящих (к ПОСу) плагинов
    /// </summary>
    public interface IPosPlugin : IBasePosPlugin
    {
        /// <summary>
        /// Results are added to out_Val; the returned IReturnType reports success or error.
        /// </summary>
        IReturnType Translate(object in_Val, ref List<KeyValuePair<string, object>> out_Val);
    }
}
