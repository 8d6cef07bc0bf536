/*
 * Cuts a byte stream into blocks that run from a start marker through an end marker, and raises
 * OnDataReady with a copy of each completed block. Bytes go one at a time through two pattern
 * finders. Once the start marker is found, the buffer is reset to hold that marker and collection
 * begins; the end marker closes the block. State persists across AddBytes calls, so a block may
 * span several chunks.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ForwardCommon.StreamProcessor
{
    class BlockSplitter : IByteStreamSplitter
    {
        private CPatStr _startFinder = new CPatStr();
        private CPatStr _endFinder = new CPatStr();
        private List<byte> _buffer = new List<byte>();
        private bool _writing = false;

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

        private void addByte(byte b)
        {
            // The byte is stored before the finders see it, so the last byte of the end marker
            // ends up inside the block.
            if (_writing)
            {
                _buffer.Add(b);
            }
            
            // Both finders see every byte, so the end finder keeps tracking even between blocks.
            bool beginingBlock = _startFinder.Find(b);
            bool endingBlock = _endFinder.Find(b);
 
            if (beginingBlock)
            {
                _writing = true;
                // A second start marker inside an open block throws away the partial block and
                // starts over from the new marker.
                _buffer.Clear();
                _buffer.AddRange(_startFinder.GetPattern());        //start from begining of OpenTag
            }
            
            if (endingBlock)
            {
                _writing = false;
                // With no subscriber the buffer is not emptied here; the next start marker clears
                // it.
                if (OnDataReady != null)
                {
                    int buffCnt = _buffer.Count;
                    // An end tag seen outside a block raises nothing: the buffer is emptied with
                    // each block.
                    if (buffCnt > 0)
                    {
                        byte[] data = new byte[buffCnt];
                        _buffer.CopyTo(0, data, 0, buffCnt);
                        _buffer.Clear();
                        OnDataReady(this, new DataReadyArgs(data));
                    }
                }
            }
        }

        public event EventHandler<DataReadyArgs> OnDataReady;
    }
}
