using System;

namespace BelnoRio.Messaging.Transport.Util
{
    internal static class UtilClass
    {
        /// <summary>
        /// Splits a string at any of the delimiter characters, dropping empty tokens, and hands the
        /// tokens out in order.
        /// </summary>
        internal sealed class Tokenizer
        {
            private readonly string[] tokens;
            private int next;

            internal Tokenizer(string text, string delimiters)
            {
                tokens = text.Split(delimiters.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            }

            /// <summary>The number of tokens in the whole string.</summary>
            internal int Count
            {
                get { return tokens.Length; }
            }

            internal bool HasMoreTokens()
            {
                return next < tokens.Length;
            }

            internal string NextToken()
            {
                return tokens[next++];
            }
        }
    }
}
