/*
 * Recognises a fixed byte pattern in a stream fed one byte at a time. Find returns true on the
 * byte that completes the pattern. _matches[i] records that the last i+1 bytes matched the
 * pattern's first i+1 bytes, and _maxMatch is the longest prefix matched so far, which bounds the
 * next scan. With an empty pattern, or before Set is called, Find never reports a match.
 */
using System;

namespace ForwardCommon.StreamProcessor
{
    class CPatStr
    {
        /// <summary>
        /// Задать последовательность.
        /// </summary>
        public void Set(byte[] pattern)
        {
            if (pattern == null)
                throw new ArgumentNullException();
            _pattern = pattern;
            _length = _pattern.Length;
            _matches = new bool[_length];
            _maxMatch = 0;
        }

        /// <summary>
        /// Поиск последовательности/
        /// </summary>
        public bool Find(byte b)
        {
            if (_length > 0)
            {
                // A new byte can extend the longest current prefix by at most one, so the scan
                // starts there, capped at the last index.
                int currentMax = Math.Min(_maxMatch + 1, _length - 1);
                _maxMatch = 0;
                // The loop runs downward because _matches[i] needs _matches[i-1] from the previous
                // byte, and an upward loop would overwrite it first. Example with "cls": 'c' sets
                // _matches[0], 'l' sets _matches[1], and 's' at i=2 completes the pattern.
                for (int i = currentMax; i >= 0; i--)
                {
                    if (i == 0 || _matches[i - 1])
                    {
                        if (b == _pattern[i])
                        {
                            if (i == _length - 1)
                            {
                                // All partial matches are dropped after a full match, so the next
                                // match must start on a later byte and cannot overlap this one.
                                Array.Clear(_matches, 0, _matches.Length);
                                return true;
                            }
                            else
                            {
                                _matches[i] = true;
                                _maxMatch = Math.Max(_maxMatch, i);
                            }
                        }
                        else
                        {
                            _matches[i] = false;
                        }
                    }
                    else
                    {
                        _matches[i] = false;
                    }
                }
            }
            return false;
        }
        
        /// <summary>
        /// Возвращает в качестве массива искомую последовательность.
        /// </summary>
        public byte[] GetPattern()
        {
            return _pattern.Clone() as byte[];
        }

        private int _length;
        private int _maxMatch;
        private byte[] _pattern = new byte[0];
        private bool[] _matches = new bool[0];
    }
}
