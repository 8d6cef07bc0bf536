/*
 * Guard helpers that throw argument exceptions on bad input and otherwise return the value, so a
 * check can sit inline in an expression.
 */
using System;

namespace DRAREREX.Misc {

	public static class ParameterHelper {

		public static T CheckNull<T>(T entity) {
			return CheckNull<T>(entity, typeof(T).FullName);
		}

		public static T CheckNull<T>(T entity, string name) {
			if(entity == null) {
				throw new ArgumentNullException(name);
			}
			return entity;
		}

		public static string CheckString(string value) {
			if(string.IsNullOrEmpty(value)) {
				throw new ArgumentNullException();
			}
			return value;
		}

		public static int CheckInt(int value, int min, int max) {
			// The range is half-open: CheckInt(5, 0, 5) throws, while CheckInt(4, 0, 5) passes.
			if(value < min || value >= max) {
				throw new ArgumentOutOfRangeException();
			}
			return value;
		}

		public static int CheckInt(int value, int max) {
			return CheckInt(value, 0, max);
		}

		public static T Limit<T>(T value, T min, T max) where T : IComparable<T> {
			// Clamps the value: with min 1 and max 10, 0 gives 1, 12 gives 10, and 7 stays 7.
			if(value.CompareTo(min) >= 0) {
				return value.CompareTo(max) <= 0 ? value : max;
			}
			return min;
		}
	}
}
