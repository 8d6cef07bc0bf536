using System;

namespace ForwardContracts
{
    /// <summary>
    /// Базовый интерфейс для всех плагинов
    /// </summary>
    public interface IBasePosPlugin
    {
        /// <summary>
        /// Тип плагина
        /// </summary>
        string GetPluginType();

        /// <summary>
        /// Описание плагина
        /// </summary>
        string GetFullDescription();

        /// <summary>
        /// Происходит при ошибках в плагине
        /// </summary>
        event EventHandler<PosErrorEventArgs> OnPosError;
    }
}
