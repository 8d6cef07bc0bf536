using System;

namespace ForwardContracts
{
    /// <summary>
    /// Интерфейс для ответных исходящих (к ПОСу) плагинов
    /// </summary>
    public interface IPosPlugin2 : IBasePosPlugin
    {
        /// <summary>
        /// Replies are not returned here; they are delivered through OnDataReady, and the
        /// terminal's answer arrives through OnResponse.
        /// </summary>
        void ProcessData(byte[] data, PluginAdditionalInfo info);

        /// <summary>
        /// Получение данных для отправки POS-терминалу. Шифрованные можно возвращать сразу с ключом.
        /// </summary>
        event EventHandler<DataReadyEventArgs> OnDataReady;

        /// <summary>
        /// Ответ от POS-терминала на отправленные данные
        /// </summary>
        event EventHandler<ResponseEventArgs> OnResponse;
    }
}
