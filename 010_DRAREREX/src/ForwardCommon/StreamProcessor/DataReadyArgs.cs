using System;

namespace ForwardCommon.StreamProcessor
{
    /// <summary>
    /// <see cref="EventArgs"/> для события OnDataReady в классе <see cref="IByteStreamSplitter"/>.
    /// </summary>
    class DataReadyArgs : EventArgs
    {
        /// <summary>
        /// The array is stored as given; the caller keeps ownership.
        /// </summary>
        private byte[] _data;

        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="DataReadyArgs"/>.
        /// </summary>
        /// <param name="data">Пакет данных.</param>
        public DataReadyArgs(byte[] data)
        {
            _data = data;
        }

        /// <summary>
        /// Получает пакет данных устройства.
        /// </summary>
        public byte[] Data { get { return _data; } }
    }
}
