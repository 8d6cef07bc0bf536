/*
 * Cuts a byte stream into blocks that start with one byte pattern and end with another, both
 * patterns included. OnDataReady is raised once for each complete block. State lives in the
 * fields, so a block may span several AddBytes calls, and bytes outside a block are dropped.
 */
using System;
using System.Collections.Generic;

namespace ForwardCommon.StreamProcessor 
{

	internal class BlockSplitter : IByteStreamSplitter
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
			if (bytes != null) {
				foreach (byte b in bytes) {
					addByte(b);
				}
			}
		}

		public event EventHandler<DataReadyArgs> OnDataReady;

		private void addByte(byte b)
		{
			// The byte is stored before the pattern checks, so the last byte of the end pattern
			// ends up inside the block.
			if (_writing) {
				_buffer.Add(b);
			}
			bool startFound = _startFinder.Find(b);
			bool endFound = _endFinder.Find(b);
			if (startFound) {
				_writing = true;
				_buffer.Clear();
				// Start-pattern bytes arrive before writing begins, so the whole pattern is put
				// back. A second start before an end discards the earlier partial block.
				_buffer.AddRange(_startFinder.GetPattern());
			}
			// An end pattern with no start before it raises nothing: the buffer is emptied with each
			// block, so a block is never raised twice.
			if (endFound) {
				_writing = false;
				if (OnDataReady != null) {
					int size = _buffer.Count;
					if (size > 0) {
						byte[] data = new byte[size];
						_buffer.CopyTo(0, data, 0, size);
						_buffer.Clear();
						OnDataReady(this, new DataReadyArgs(data));
					}
				}
			}
		}
	}

}
