using System;

namespace ForwardContracts
{
    /// <summary>
    /// Событие получения ответа на отправленные данные.
    /// </summary>
    public class ResponseEventArgs : EventArgs
    {
        private byte[] _data;

        /// <summary>
        /// Null data throws ArgumentNullException, so Data is never null; an empty array is
        /// allowed.
        /// </summary>
        public ResponseEventArgs(byte[] data)
        {
            if (data == null)
                throw new ArgumentNullException();
            _data = data;
        }

        /// <summary>
        /// Данные
        /// </summary>
        public byte[] Data
        {
            get { return _data; }
        }
    }
}
