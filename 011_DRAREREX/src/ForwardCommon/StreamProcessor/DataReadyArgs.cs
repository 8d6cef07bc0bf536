/*
 * Event arguments that carry one byte array emitted by a stream splitter.
 */
using System;


namespace ForwardCommon.StreamProcessor
{
    class DataReadyArgs : EventArgs
    {
        public DataReadyArgs(byte[] data)
        {
            _data = data;
        }

        public byte[] Data { get { return _data; } }

        private byte[] _data;
    }
}
