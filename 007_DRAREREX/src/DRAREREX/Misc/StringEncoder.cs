/*
 * Converts between text and Base64 or hex strings. Failures are traced instead of thrown. The
 * Base64 pair turns text into bytes with a chosen encoding, defaulting to UTF-16. DecodeHex reads
 * the string two characters at a time.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Globalization;

namespace DRAREREX.Misc
{
    public static class StringEncoder
    {
        /// <summary>
        /// Encoding.Unicode is UTF-16 little-endian, so each ASCII character becomes two bytes
        /// before encoding.
        /// </summary>
        public static string EncodeBase64(string s)
        {
            return EncodeBase64(s, Encoding.Unicode);
        }
        public static string DecodeBase64(string base64)
        {
            return DecodeBase64(base64, Encoding.Unicode);
        }

        public static string EncodeBase64(string s, Encoding encoding)
        {
            ParameterHelper.CheckNull(encoding);
            // Null or empty input gives null, not an empty string.
            return (!String.IsNullOrEmpty(s)) ? Convert.ToBase64String(encoding.GetBytes(s)) : null;
        }

        public static string DecodeBase64(string base64, Encoding encoding)
        {
            ParameterHelper.CheckNull(encoding);
            // Null or empty input, malformed Base64 and decoding failures all return null. Only
            // the last two are traced.
            if(!String.IsNullOrEmpty(base64))
            {
                try
                {
                    return encoding.GetString(Convert.FromBase64String(base64));
                }
                catch(Exception err)
                {
                    ExceptionHelper.Trace(err);
                }
            }
            return null;
        }

        public static string DecodeHex(string source)
        {
            if(!String.IsNullOrEmpty(source))
            {
                try
                {
                    var bytes = new List<byte>();

                    // Reads characters in pairs. With odd-length input such as "414", only "41" is
                    // read and the last character is ignored.
                    for(int i = 0; i < source.Length - 1; i += 2)
                    {
                        string sHex = source.Substring(i, 2);
                        byte data = Byte.Parse(sHex, NumberStyles.HexNumber);
                        bytes.Add(data);
                    }

                    // The resulting text depends on the platform's default encoding.
                    return Encoding.Default.GetString(bytes.ToArray());
                }
                catch(Exception err)
                {
                    ExceptionHelper.Trace(err);
                }
            }
            // Failure and empty input give an empty string, unlike the Base64 methods, which
            // return null.
            return String.Empty;
        }
    }
}
