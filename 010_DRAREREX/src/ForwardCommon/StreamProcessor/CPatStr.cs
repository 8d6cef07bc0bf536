using System;
using System.Linq;

namespace ForwardCommon.StreamProcessor
{
    /// <summary>
    /// Класс, реализующий поиск подстроки, представленной в виде массива байт, в потоке байт.
    /// </summary>
    class CPatStr
    {
        private byte[] _pattern = new byte[0];
        /// <summary>
        /// _matches[i] is true when the last i + 1 bytes equal the first i + 1 pattern bytes.
        /// </summary>
        private bool[] _matches = new bool[0];
        private int _length;
        /// <summary>
        /// Highest index that matched on the previous byte; only positions up to one past it can
        /// extend.
        /// </summary>
        private int _maxMatch;

        /// <summary>
        /// Устанавливает символ-шаблон, по которому будет осуществляться поиск.
        /// </summary>
        /// <param name="pattern">Символ-шаблон.</param>
        public void Set(byte[] pattern)
        {
            if (pattern == null)
            {
                // Only null is refused; an empty pattern is allowed and then never matches.
                throw new ArgumentNullException(); 
            }

            _pattern = pattern;
            _length = _pattern.Length;
            _matches = new bool[_length];
            _maxMatch = 0;
        }

        /// <summary>
        /// Ищет шаблон.
        /// </summary>
        /// <param name="b">Литера.</param>
        /// <returns>true - если текущая  литера равна последней литере шаблона; false - в противном случае.</returns>
        public bool Find(byte b)
        {
            if (_length > 0)
            {
                // Capped at the last index, which a one-byte pattern has at 0.
                int currentMax = Math.Min(_maxMatch + 1, _length - 1);

                _maxMatch = 0;

                // Goes from high to low so each _matches[i - 1] read is still the previous byte's
                // value.
                for (int i = currentMax; i >= 0; i--)
                {
                    if (i == 0 || _matches[i - 1])
                    {
                        if (b == _pattern[i])
                        {
                            if (i == _length - 1)
                            {
                                // After a full match all partial state is dropped, so overlapping
                                // occurrences are not reported.
                                Array.Clear(_matches, 0, _matches.Length);
                                return true;
                            }
                            _matches[i] = true;
                            _maxMatch = Math.Max(_maxMatch, i);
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
        /// Возвращает текущий шаблон поиска.
        /// </summary>
        /// <returns>Текущий шаблон поиска.</returns>
        public byte[] GetPattern()
        {
            // A copy is returned so callers cannot change the live pattern.
            return _pattern.Clone() as byte[];
        }
    }
}
