/*
 * Event data carrying the bytes of one complete block from a splitter.
 */
using System;

namespace ForwardCommon.StreamProcessor
{
	internal class DataReadyArgs : EventArgs
	{
		private byte[] _data;
	
		public DataReadyArgs(byte[] data)
		{
			_data = data;
		}
	
		public byte[] Data {
			get { return _data; }
		}
	}
}
