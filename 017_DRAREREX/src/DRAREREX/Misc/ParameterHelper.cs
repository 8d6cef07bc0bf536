using System;

namespace DRAREREX.Misc
{
    /// <summary>
    /// Класс - хелпер для работы с параметрами методов.
    /// </summary>
    public static class ParameterHelper
    {
        /// <summary>
        /// Проверка нулевой ссылки.
        /// </summary>
        /// <typeparam name="T">Проверяемый тип объекта</typeparam>
        /// <param name="entity">Проверяемый объект</param>
        /// <returns>Проверенный объект</returns>
        /// <exception cref="System.ArgumentNullException"/>
        public static T CheckNull<T>(T entity)
        {
            // Uses the type's full name as the parameter name in the exception, since the caller
            // gives none.
            return CheckNull(entity, typeof(T).FullName);
        }

        /// <summary>
        /// Проверка нулевой ссылки.
        /// </summary>
        /// <typeparam name="T">Проверяемый тип объекта</typeparam>
        /// <param name="entity">Проверяемый объект</param>
        /// <param name="name">Имя объекта</param>
        /// <returns>Проверенный объект</returns>
        /// <exception cref="System.ArgumentNullException"/>
        public static T CheckNull<T>(T entity, string name)
        {
            // For a value type T this comparison is always false, so only references and nullables
            // can throw.
            if (entity == null)
                throw new ArgumentNullException(name);
            return entity;
        }

        /// <summary>
        /// Проверка строки на нулевую или пустую ссылку.
        /// </summary>
        /// <param name="value">Проверяемая строка</param>
        /// <returns>Проверенная строка</returns>
        /// <exception cref="System.ArgumentNullException"/>
        public static string CheckString(string value)
        {
            // An empty string is rejected just like null and raises the same exception type, with
            // no parameter name.
            if (String.IsNullOrEmpty(value))
                throw new ArgumentNullException();
            return value;
        }

        /// <summary>
        /// Проверка целого числе на вхождение в диапазон.
        /// </summary>
        /// <param name="value">Число</param>
        /// <param name="min">Минимум</param>
        /// <param name="max">Максимум</param>
        /// <returns>Проверенное число</returns>
        /// <exception cref="System.ArgumentOutOfRangeException"/>
        public static int CheckInt(int value, int min, int max)
        {
            // The range is half-open: min is allowed and max is not. For example, CheckInt(5, 0,
            // 5) throws and CheckInt(4, 0, 5) returns 4.
            if (value < min || value >= max)
                throw new ArgumentOutOfRangeException();
            return value;
        }

        /// <summary>
        /// Проверка целого числе на вхождение в диапазон.
        /// </summary>
        /// <param name="value">Число</param>
        /// <param name="max">Максимум</param>
        /// <returns>Проверенное число</returns>
        /// <exception cref="System.ArgumentOutOfRangeException"/>
        public static int CheckInt(int value, int max)
        {
            // Checks a zero-based index against a count, so the valid values are 0 to max-1.
            return CheckInt(value, 0, max);
        }

        /// <summary>
        /// Ограничение значения.
        /// </summary>
        /// <typeparam name="T">Тип значения</typeparam>
        /// <param name="value">Значение</param>
        /// <param name="min">Минимум</param>
        /// <param name="max">Максимум</param>
        /// <returns>Ограниченное значение</returns>
        public static T Limit<T>(T value, T min, T max) where T : IComparable<T>
        {
            // Clamps value to the range from min to max inclusive. If min is greater than max, min
            // wins because it is checked first.
            if (value.CompareTo(min) < 0)
                return min;
            if (value.CompareTo(max) > 0)
                return max;
            return value;
        }
    }
}
