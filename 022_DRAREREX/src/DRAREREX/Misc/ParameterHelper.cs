/*
 * Argument guards that throw on null, empty or out-of-range input and otherwise return the value,
 * so a check can sit inside an expression, plus a clamp.
 */
using System;

namespace DRAREREX.Misc
{
    public static class ParameterHelper
    {
        public static T CheckNull<T>(T entity)
        {
            // The exception names the type, not the parameter, for example System.String.
            return CheckNull(entity, typeof(T).FullName);
        }

        public static T CheckNull<T>(T entity, string name)
        {
            if (entity == null)
                throw new ArgumentNullException(name);
            return entity;
        }

        public static string CheckString(string value)
        {
            if (String.IsNullOrEmpty(value))
                throw new ArgumentNullException();
            return value;
        }

        public static int CheckInt(int value, int min, int max)
        {
            // max is exclusive: CheckInt(4, 0, 5) returns 4 and CheckInt(5, 0, 5) throws.
            if (value < min || value >= max)
                throw new ArgumentOutOfRangeException();
            return value;
        }

        public static int CheckInt(int value, int max)
        {
            return CheckInt(value, 0, max);
        }

        public static T Limit<T>(T value, T min, T max) where T : IComparable<T>
        {
            // Limit(12, 0, 10) gives 10 and Limit(-3, 0, 10) gives 0.
            return (value.CompareTo(min) >= 0)
                       ? (value.CompareTo(max) <= 0)
                             ? value
                             : max
                       : min;
        }
    }
}
