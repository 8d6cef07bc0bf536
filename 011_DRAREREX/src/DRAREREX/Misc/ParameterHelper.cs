using System;
using DRAREREX.Misc;

namespace DRAREREX.Misc
{
    /// <summary>
    /// Перочерк функций для проверки параметров методов
    /// </summary>
    public static class ParameterHelper
    {
        /// <summary>
        /// Проверка входного параметра на null
        /// </summary>
        public static T CheckNull<T>(T entity)
        {
            // The parameter name reported in the exception is the type's full name, not the
            // argument's name.
            return CheckNull(entity, typeof(T).FullName);
        }

        /// <summary>
        /// Проверка входного параметра на null
        /// </summary>
        public static T CheckNull<T>(T entity, string name)
        {
            // Non-nullable value types are never null, so they never throw here.
            if (entity == null)
                throw new ArgumentNullException(name);
            return entity;
        }

        /// <summary>
        /// Проверка строковой переменной на null или пустоту
        /// </summary>
        public static string CheckString(string value)
        {
            if (string.IsNullOrEmpty(value))
                throw new ArgumentNullException();
            return value;
        }

        /// <summary>
        /// Проверка вхоodного параметра на соответствие интервалу
        /// </summary>
        public static int CheckInt(int value, int min, int max)
        {
            // The upper bound is exclusive: CheckInt(5, 0, 5) throws, while CheckInt(4, 0, 5)
            // passes.
            if (value < min || value >= max)
                throw new ArgumentOutOfRangeException();
            return value;
        }

        /// <summary>
        /// Проверка вхоodного параметра на соответствие интервалу
        /// </summary>
        public static int CheckInt(int value, int max)
        {
            // Checks the range [0, max), which is suited to validating an index against a length.
            return CheckInt(value, 0, max);
        }

        /// <summary>
        /// Ограничить значение, заданным интревалом
        /// </summary>
        public static T Limit<T>(T value, T min, T max) where T : IComparable<T>
        {
            // Both bounds are inclusive; min is not checked against max, so min wins if min > max.
            if (value.CompareTo(min) < 0)
                return min;
            if (value.CompareTo(max) > 0)
                return max;
            return value;
        }
    }
}
