/*
 * Matches a fixed byte pattern against bytes fed one at a time and tells when the bytes so far end
 * with it; a small class carries a byte array through an event. _matches[i] records that the
 * pattern's first i+1 bytes end at the previous byte, so one byte can extend several overlapping
 * partial matches. After a full match all state resets, so reported matches never overlap.
 */
using System;

namespace ForwardCommon.StreamProcessor
{
    internal class CPatStr
    {
        private byte[] _pattern = new byte[0];
        private bool[] _matches = new bool[0];
        private int _length;
        private int _maxMatch = 0;

        public void Set(byte[] pattern)
        {
            if (pattern == null)
                throw new ArgumentNullException();

            // The array is kept as given, not copied.
            _pattern = pattern;
            _length = _pattern.Length;
            _matches = new bool[_length];
            _maxMatch = 0;
        }

        public bool Find(byte b)
        {
            // An empty pattern never matches.
            if (_length > 0)
            {
                // Never past the pattern's last byte, which a one-byte pattern would reach.
                int n = Math.Min(_maxMatch + 1, _length - 1);
                // Only prefixes up to _maxMatch+1 can be live, and _maxMatch is rebuilt during
                // this scan.
                _maxMatch = 0;
                // Walking downward reads _matches[i - 1] before this byte overwrites it. For
                // example, pattern 1 1 2 fed 1 1 1 2: the third 1 keeps the two-byte prefix alive,
                // and the 2 completes it.
                for (int i = n; i >= 0; i--)
                {
                    if (i == 0 || _matches[i - 1])
                        if (b == _pattern[i])
                        {
                            // The last pattern byte completes a match and Find returns true at
                            // once, with all partial matches dropped.
                            if (i == _length - 1)
                            {
                                Array.Clear(_matches, 0, _matches.Length);
                                return true;
                            }
                            else
                            {
                                _matches[i] = true;
                                _maxMatch = Math.Max(_maxMatch, i);
                                continue;
                            }
                        }
                    _matches[i] = false;
                }
            }
            return false;
        }

        public byte[] GetPattern()
        {
            return _pattern.Clone() as byte[];
        }
    }

    internal class DataReadyArgs : EventArgs
    {
        private byte[] _data;

        public DataReadyArgs(byte[] data)
        {
            _data = data;
        }

        public byte[] Data
        {
            get { return _data; }
        }
    }
}
