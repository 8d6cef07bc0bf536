/*
 * Converts strings to and from Base64 over a chosen text encoding, UTF-16 by default, and decodes
 * hex pairs into text; decode failures are traced rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace DRAREREX.Misc {
	
	public static class StringEncoder {

		#region Base64 encoding/decoding

		public static string EncodeBase64(string s) {
			return EncodeBase64(s, Encoding.Unicode);
		}

		public static string DecodeBase64(string base64) {
			return DecodeBase64(base64, Encoding.Unicode);
		}

		public static string EncodeBase64(string s, Encoding encoding) {
			ParameterHelper.CheckNull<Encoding>(encoding);
			// Null or empty input gives null, not an empty Base64 string.
			return !string.IsNullOrEmpty(s) ? Convert.ToBase64String(encoding.GetBytes(s)) : null;
		}

		public static string DecodeBase64(string base64, Encoding encoding) {
			ParameterHelper.CheckNull<Encoding>(encoding);
			if(!string.IsNullOrEmpty(base64)) {
				try {
					return encoding.GetString(Convert.FromBase64String(base64));
				} catch(Exception e) {
					ExceptionHelper.Trace(e);
				}
			}
			return null;
		}

		public static string DecodeHex(string source) {
			if(!string.IsNullOrEmpty(source)) {
				try {
					List<byte> result = new List<byte>();
					// Reads two characters per byte; the bound Length - 1 drops a trailing odd
					// character, so a three-character input decodes only its first pair.
					for(int i = 0; i < source.Length - 1; i += 2) {
						string hs = source.Substring(i, 2);
						byte b = byte.Parse(hs, NumberStyles.HexNumber);
						result.Add(b);
					}
					return Encoding.Default.GetString(result.ToArray());
				} catch(Exception e) {
					ExceptionHelper.Trace(e);
				}
			}
			// Empty input and any parse error both return an empty string, unlike DecodeBase64,
			// which returns null.
			return string.Empty;
		}
		#endregion
	}
}
