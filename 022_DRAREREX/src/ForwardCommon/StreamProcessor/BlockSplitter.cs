/*
 * Cuts a byte stream into blocks that open with one byte pattern and close with another, matching
 * both patterns one byte at a time. Bytes outside a block are dropped, and a repeated start throws
 * away what was gathered. Each block raised through OnDataReady holds both patterns. For example,
 * start 02 and end 03 over 01 02 41 03 yield 02 41 03.
 */
using System;
using System.Collections.Generic;

namespace ForwardCommon.StreamProcessor
{
    internal class BlockSplitter: IByteStreamSplitter
    {

        CPatStr _startFinder = new CPatStr();
        CPatStr _endFinder = new CPatStr();
        bool _writing = false;
        List<byte> _buffer = new List<byte>();

        public BlockSplitter(byte[] startBlock, byte[] endBlock)
        {
            _startFinder.Set(startBlock);
            _endFinder.Set(endBlock);
        }

        public void AddBytes(byte[] bytes)
        {
            if (bytes != null)
            {
                foreach (byte b in bytes)
                    addByte(b);
            }
        }

        public event EventHandler<DataReadyArgs> OnDataReady;

        void addByte(byte b)
        {
            // Stored before matching, so the end pattern's last byte lands in the block.
            if (_writing)
            {
                _buffer.Add(b);
            }
            bool found_start = _startFinder.Find(b);
            bool found_end = _endFinder.Find(b);
            if (found_start)
            {
                _writing = true;
                _buffer.Clear();
                // The start pattern's earlier bytes arrived before writing began, so the whole
                // pattern is put back from a copy.
                _buffer.AddRange(_startFinder.GetPattern());
            }
            // The end pattern closes a block even when no start was seen. In that case the buffer
            // is empty, since it is emptied with each block, and nothing is raised.
            if (found_end)
            {
                _writing = false;
                // With no subscriber nothing is raised, and the buffer stays until the next start
                // clears it.
                if (OnDataReady != null)
                {
                    int buff_cout = _buffer.Count;
                    if (buff_cout > 0)
                    {
                        byte[] data = new byte[buff_cout];
                        _buffer.CopyTo(0, data, 0, buff_cout);
                        _buffer.Clear();
                        OnDataReady(this, new DataReadyArgs(data));
                    }
                }
            }
        }
    }
}
