using System;
using System.Text;
using System.Collections.Generic;
using System.Globalization;

namespace DRAREREX.Misc
{
    /// <summary>
    /// Класс - хелпер для кодирования строк.
    /// </summary>
    public static class StringEncoder
    {
        #region Base64 coding...

        /// <summary>
        /// Применить кодирование Base64.
        /// </summary>
        /// <param name="s">Строка в обычном представлении</param>
        /// <returns>Строка в представлении Base64</returns>
        public static string EncodeBase64(string s)
        {
            // Encoding.Unicode means UTF-16LE. Values encoded this way can only be decoded with
            // the same encoding, for example by DecodeBase64(string).
            return EncodeBase64(s, Encoding.Unicode);
        }

        /// <summary>
        /// Расшифровать Base64.
        /// </summary>
        /// <param name="base64">Строка в представлении Base64</param>
        /// <returns>Строка в обычном представлении</returns>
        public static string DecodeBase64(string base64)
        {
            return DecodeBase64(base64, Encoding.Unicode);
        }

        /// <summary>
        /// Применить кодирование Base64.
        /// </summary>
        /// <param name="s">Строка в обычном представлении</param>
        /// <param name="encoding">Кодировка</param>
        /// <returns>Строка в представлении Base64</returns>
        public static string EncodeBase64(string s, Encoding encoding)
        {
            ParameterHelper.CheckNull(encoding);
            // Null and empty input both give null, not an empty Base64 string.
            if (!String.IsNullOrEmpty(s))
                return Convert.ToBase64String(encoding.GetBytes(s));
            return null;
        }

        /// <summary>
        /// Расшифровать Base64.
        /// </summary>
        /// <param name="base64">Строка в представлении Base64</param>
        /// <param name="encoding">Кодировка</param>
        /// <returns>Строка в обычном представлении</returns>
        public static string DecodeBase64(string base64, Encoding encoding)
        {
            ParameterHelper.CheckNull(encoding);
            if (!String.IsNullOrEmpty(base64))
            {
                try
                {
                    // Malformed Base64 is traced and gives null, not an exception.
                    return encoding.GetString(Convert.FromBase64String(base64));
                }
                catch (Exception e)
                {
                    ExceptionHelper.Trace(e);
                }
            }
            return null;
        }

        #endregion

        //--------------------------------------------------------------

        #region Hex decoding...

        /// <summary>
        /// Применить декодирование Hex.
        /// </summary>
        /// <param name="source">Строка Hex</param>
        /// <returns>Обычное представление</returns>
        public static string DecodeHex(string source)
        {
            if (!String.IsNullOrEmpty(source))
            {
                try
                {
                    List<byte> buffer = new List<byte>();
                    // Reads pairs of characters. If the length is odd, the last character is
                    // ignored. For example, "41424" decodes only "41" and "42".
                    for (int i = 0; i < source.Length - 1; i += 2)
                    {
                        string hex = source.Substring(i, 2);
                        // Any non-hex pair aborts the whole decode. The result is then an empty
                        // string, with no partial output.
                        byte value = byte.Parse(hex, NumberStyles.HexNumber);
                        buffer.Add(value);
                    }
                    // Bytes are read with the machine's ANSI code page, so the result depends on
                    // system settings.
                    return Encoding.Default.GetString(buffer.ToArray());
                }
                catch (Exception e)
                {
                    ExceptionHelper.Trace(e);
                }
            }
            return String.Empty;
        }

        #endregion
    }
}
