/*
 * Cuts a byte stream into blocks that begin with a start pattern and end with an end pattern. Each
 * byte is fed to both pattern finders whatever the current state. A completed start pattern resets
 * the buffer, and a completed end pattern emits the buffer through OnDataReady.
 */
using System;
using System.Collections.Generic;

namespace ForwardCommon.StreamProcessor
{
    class BlockSplitter : IByteStreamSplitter
    {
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

        private void addByte(byte b)
        {
            // The byte is appended before the patterns are checked, so the last byte of the end
            // pattern lands in the block. Example with start "AB", end "CD" and input "xABqCD": B
            // starts the buffer as "AB", then q, C and D are added, and "ABqCD" is emitted.
            if (_writing)
                _buffer.Add(b);
            bool start = _startFinder.Find(b);
            bool end = _endFinder.Find(b);
            if (start)
            {
                _writing = true;
                _buffer.Clear();
                // The start pattern's bytes were not buffered while not writing, so the pattern is
                // copied in whole to begin the block.
                _buffer.AddRange(_startFinder.GetPattern());
            }
            if (end)
            {
                _writing = false;
                // The buffer is emptied once its block is emitted, so an end seen without a new
                // start emits nothing.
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

        private bool _writing;
        private CPatStr _startFinder = new CPatStr();
        private CPatStr _endFinder = new CPatStr();
        private List<byte> _buffer = new List<byte>();
    }
}
