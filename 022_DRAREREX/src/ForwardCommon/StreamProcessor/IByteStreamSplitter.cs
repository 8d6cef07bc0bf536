/*
 * Contract for feeding raw bytes in chunks and receiving finished blocks through an event.
 */
using System;

namespace ForwardCommon.StreamProcessor
{
    internal interface IByteStreamSplitter
    {
        void AddBytes(byte[] bytes);

        event EventHandler<DataReadyArgs> OnDataReady;
    }
}
