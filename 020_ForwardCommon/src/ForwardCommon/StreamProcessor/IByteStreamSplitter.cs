/*
 * Contract for feeding bytes in chunks and receiving each complete block by event.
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
