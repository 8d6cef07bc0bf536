/*
 * Matches a fixed byte pattern one byte at a time and returns true on the byte that completes it.
 * Every partial prefix match is tracked at once, so an overlapping start, such as a second '<'
 * during a near match, is not missed.
 */
using System;

namespace ForwardCommon.StreamProcessor 
{
	internal class CPatStr
	{
		private byte[] _pattern = new byte[0];
		/// <summary>
		/// _matches[i] is true when the latest bytes equal the first i+1 pattern bytes; _maxMatch
		/// is the highest such i.
		/// </summary>
		private bool[] _matches = new bool[0];
		private int _length = 0;
		private int _maxMatch = 0;
	
		public void Set(byte[] pattern)
		{
			if (pattern == null) {
				throw new ArgumentNullException();
			}
			_pattern = pattern;
			_length = _pattern.Length;
			_matches = new bool[_length];
			_maxMatch = 0;
		}
	
		public bool Find(byte b)
		{
			if (_length > 0) {
				int max = _maxMatch + 1;
				_maxMatch = 0;
				// The loop runs downward so that _matches[i - 1] still holds the previous byte's
				// state when it is tested. With "</host>", '<' sets only _matches[0]; a following
				// '/' then sets _matches[1] and clears _matches[0].
				for (int i = max; i >= 0; i--) {
					if (i == 0 || _matches[i - 1]) {
						if (b == _pattern[i]) {
							if (i == _length - 1) {
								// All partial matches are dropped, so none is left over for the next byte.
								Array.Clear(_matches, 0, _matches.Length);
								return true;
							}
							_matches[i] = true;
							_maxMatch = Math.Max(_maxMatch, i);
						} else {
							_matches[i] = false;
						}
					} else {
						_matches[i] = false;
					}
				}
			}
			return false;
		}
	
		public byte[] GetPattern()
		{
			return _pattern.Clone() as byte[];
		}
	}
}
