/*
 * Contract for splitters that take raw bytes and raise an event for each complete block.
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
