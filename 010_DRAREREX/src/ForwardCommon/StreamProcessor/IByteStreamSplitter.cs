using System;

namespace ForwardCommon.StreamProcessor
{
    /// <summary>
    /// Базовый интерфейс для классов выполняющих роль разделителей данных из потока байт.
    /// </summary>
    interface IByteStreamSplitter
    {
        /// <summary>
        /// Добавляет поток байт.
        /// </summary>
        void AddBytes(byte[] bytes);

        /// <summary>
        /// Событие готовности данных, вызываемое, когда выделен очередной пакет данных.
        /// </summary>
        event EventHandler<DataReadyArgs> OnDataReady;
    }
}
