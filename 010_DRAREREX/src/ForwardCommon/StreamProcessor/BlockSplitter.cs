/*
 * Cuts marker-delimited blocks out of a byte stream. Every byte feeds a start matcher and an end
 * matcher, bytes after a start marker are collected, and an end marker raises OnDataReady with the
 * collected block. Matcher state and the open block persist across AddBytes calls, so markers
 * split between chunks are still found.
 */
using System;
using System.Collections.Generic;

namespace ForwardCommon.StreamProcessor
{
    /// <summary>
    /// Класс, реализующий функции выделения блоков из потока данных, заключённых между определённой строкой-маркером.
    /// </summary>
    class BlockSplitter : IByteStreamSplitter
    {
        private CPatStr _startFinder = new CPatStr();
        private CPatStr _endFinder = new CPatStr();
        private List<byte> _buffer = new List<byte>();
        private bool _writing;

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
                {
                    addByte(b);
                }
            }
        }

        public event EventHandler<DataReadyArgs> OnDataReady;

        private void addByte(byte b)
        {
            // The byte is stored before the markers are checked, so the last byte of the end
            // marker lands inside the block.
            if (_writing)
            {
                _buffer.Add(b);
            }

            bool found_start = _startFinder.Find(b),
                 found_end = _endFinder.Find(b);

            // A new start marker discards any open block. Its bytes arrived while not writing, so
            // they are restored from the pattern: with start AB and end CD, the input xABpqCD
            // yields ABpqCD.
            if (found_start)
            {
                _writing = true;
                _buffer.Clear();
                _buffer.AddRange(_startFinder.GetPattern());
            }

            // The buffer is emptied once its block is emitted, so an end marker with no open
            // start emits nothing.
            if (found_end)
            {
                _writing = false;
                if (OnDataReady != null)
                {
                    int length = _buffer.Count;
                    if (length > 0)
                    {
                        byte[] data = new byte[length];
                        _buffer.CopyTo(0, data, 0, length);
                        OnDataReady(this, new DataReadyArgs(data));
                    }
                }
                _buffer.Clear();
            }
        }
    }
}
