/*
 * Contract for splitters that take raw bytes and raise OnDataReady with each finished chunk.
 */
using System;

namespace ForwardCommon.StreamProcessor
{
    interface IByteStreamSplitter
    {
        void AddBytes(byte[] bytes);

        event EventHandler<DataReadyArgs> OnDataReady;
    }
}
