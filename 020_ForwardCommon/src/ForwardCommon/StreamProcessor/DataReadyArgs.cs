/*
 * Event arguments carrying one completed block's bytes to subscribers; the array is kept as given.
 */
using System;

namespace ForwardCommon.StreamProcessor
{
    class DataReadyArgs : EventArgs
    {
        private byte[] _data;

        public DataReadyArgs(byte[] data)
        {
            _data = data;
        }

        public byte[] Data
        {
            get
            {
                return _data;
            }
        }
    }
}
