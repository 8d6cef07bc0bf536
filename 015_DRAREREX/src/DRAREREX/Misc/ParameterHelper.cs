/*
 * Argument guards that throw or clamp and then return the checked value, so they can be used
 * inline.
 */
using System;

namespace DRAREREX.Misc
{
	public static class ParameterHelper
	{
		public static T CheckNull<T>(T entity)
		{
			// The exception's parameter name is the type's full name, not the variable's; for a
			// value type T the check never throws.
			return CheckNull(entity, typeof(T).FullName);
		}
	
		public static T CheckNull<T>(T entity, string name)
		{
			if (entity == null) {
				throw new System.ArgumentNullException(name);
			}
			return entity;
		}

		public static string CheckString(string value)
		{
			if (string.IsNullOrEmpty(value)) {
				throw new ArgumentNullException();
			}
			return value;
		}

		public static int CheckInt(int value, int min, int max)
		{
			// min is inclusive and max exclusive: CheckInt(4, 5) returns 4 but CheckInt(5, 5)
			// throws.
			if (value < min || value >= max) {
				throw new ArgumentOutOfRangeException();
			}
			return value;
		}

		public static int CheckInt(int value, int max)
		{
			return CheckInt(value, 0, max);
		}

		public static T Limit<T>(T value, T min, T max) where T : IComparable<T>
		{
			if (value.CompareTo(min) < 0) return min;
			// Clamps into range, e.g. Limit(12, 0, 10) gives 10 and Limit(-3, 0, 10) gives 0.
			if (value.CompareTo(max) > 0) return max;
			return value;
		}
	}
}
