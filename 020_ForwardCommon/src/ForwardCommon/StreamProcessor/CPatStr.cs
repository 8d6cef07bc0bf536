/*
 * Detects a byte pattern in a stream fed one byte at a time. It keeps every partial match in
 * progress, so overlapping prefixes are not lost. _matches[i] means the first i+1 pattern bytes
 * ended at the previous byte. Find extends these by one byte and returns true when the full
 * pattern completes, then forgets all partial matches.
 */
using System;

namespace ForwardCommon.StreamProcessor
{
    class CPatStr
    {
        private byte[] _pattern = new byte[] { };
        private bool[] _matches = new bool[] { };
        private int _length;
        private int _maxMatch;

        public void Set(byte[] pattern)
        {
            if (pattern == null)
            {
                throw new ArgumentNullException();
            }
            _pattern = pattern;
            _length = _pattern.Length;
            _matches = new bool[_length];
            _maxMatch = 0;
        }

        public bool Find(byte b)
        {
            if (_length > 0)
            {
                int prevMaxMatch = _maxMatch + 1;   // we need to scan 1 more symbol than previus time
                _maxMatch = 0; // each time we start from beginning
                // Scanning downwards reads _matches[pos-1] before this byte overwrites it. Example
                // for pattern aab fed a,a,a,b: the third a fails position 2 but keeps positions 1
                // and 0 true, so b then completes the match.
                for (int pos = prevMaxMatch; pos >= 0; pos--)
                {
                    if ((pos == 0 || _matches[pos-1]) && b == _pattern[pos])
                    {
                        if (pos == _length - 1)
                        {
                            // Partial matches are cleared after a hit, so the next match starts
                            // fresh and cannot share bytes with this one.
                            Array.Clear(_matches, 0, _matches.Length);
                            return true;
                        }

                        _matches[pos] = true;
                        _maxMatch = Math.Max(_maxMatch, pos);
                    }
                    else
                    {
                        _matches[pos] = false;
                    }
                }
            }
            return false;
        }

        public byte[] GetPattern()
        {
            // A copy is returned so callers cannot alter the pattern being searched for.
            return _pattern.Clone() as byte[];
        }
    }
}
