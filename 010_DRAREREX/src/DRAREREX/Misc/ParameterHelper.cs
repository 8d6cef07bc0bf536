using System;

namespace DRAREREX.Misc
{
    /// <summary>
    /// Методы для проверки параметров методов на удовлетворяемость некоторому условию. 
    /// </summary>
    public static class ParameterHelper
    {
        /// <summary>
        /// Проверяет, что значение параметра не null.
        /// </summary>
        /// <typeparam name="T">Тип объекта.</typeparam>
        /// <param name="entity">Объект для проверки.</param>
        /// <returns>Проверяемый объект.</returns>
        /// <exception cref="ArgumentNullException">Если проверяемый объект равен null.</exception>
        public static T CheckNull<T>(this T entity)
        {
            // The exception carries the type's full name in place of the parameter name.
            return CheckNull(entity, typeof(T).FullName);
        }

        /// <summary>
        /// Проверяет, что значение параметра не null.
        /// </summary>
        /// <typeparam name="T">Тип объекта.</typeparam>
        /// <param name="entity">Объект для проверки.</param>
        /// <param name="name">Имя объекта.</param>
        /// <returns>Проверяемый объект.</returns>
        /// <exception cref="ArgumentNullException">Если проверяемый объект равен null.</exception>
        public static T CheckNull<T>(T entity, string name)
        {
            // For non-nullable value types this is never true, so they always pass.
            if (entity == null)
            {
                throw new ArgumentNullException(name); 
            }

            return entity;
        }

        /// <summary>
        /// Проверяет, что строка не равна null и пустой строке.
        /// </summary>
        /// <param name="value">Объект для проверки.</param>
        /// <returns>Проверяемая строка.</returns>
        /// <exception cref="ArgumentNullException">Если проверяемая строка равеа null или пуста.</exception>
        public static string CheckString(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                // An empty string also raises ArgumentNullException, not ArgumentException.
                throw new ArgumentNullException();
            }

            return value;
        }

        /// <summary>
        /// Проверяет, что значение вхоидт в указанный интервал [min, max).
        /// </summary>
        /// <param name="value">Значениек для проверки.</param>
        /// <param name="min">Минимально допустимое значение.</param>
        /// <param name="max">Максимально допустимое значание.</param>
        /// <returns>Значение параметра.</returns>
        /// <exception cref="ArgumentOutOfRangeException">Если значение не входит в указанный интервал.</exception>
        public static int CheckInt(int value, int min, int max)
        {
            // Half-open range: value == max fails, so CheckInt(5, 0, 5) throws while CheckInt(0,
            // 0, 5) passes.
            if (value < min || value >= max)
            {
                throw new ArgumentOutOfRangeException();
            }

            return value;
        }

        /// <summary>
        /// Проверяет, что значение вхоидт в указанный интервал [0, max).
        /// </summary>
        /// <param name="value">Значениек для проверки.</param>
        /// <param name="max">Максимально допустимое значание.</param>
        /// <returns>Значение параметра.</returns>
        /// <exception cref="ArgumentOutOfRangeException">Если значение не входит в указанный интервал.</exception>
        public static int CheckInt(int value, int max)
        {
            // Used for indexes: CheckInt(i, length) accepts 0 to length - 1.
            return CheckInt(value, 0, max);
        }

        /// <summary>
        /// Обрезает указанное значение до указанного интервала.
        /// </summary>
        /// <param name="value">Обрезаемое значение.</param>
        /// <param name="min">Минимально возможное значение.</param>
        /// <param name="max">Максимально возможное значение.</param>
        /// <returns><see cref="value"/> если <see cref="value"/> из интервала [<see cref="min"/>, <see cref="max"/>];
        /// иначе <see cref="min"/> или <see cref="max"/>.</returns>
        public static T Limit<T>(T value, T min, T max)
            where T : IComparable<T>
        {
            // Closed range, unlike CheckInt: Limit(5, 0, 5) returns 5, Limit(7, 0, 5) returns 5,
            // Limit(-1, 0, 5) returns 0.
            if (value.CompareTo(min) >= 0)
            {
                if (value.CompareTo(max) <= 0)
                {
                    return value;
                }
                else 
                {
                    return max;
                }
            }

            // If min > max, any value below min gives min and any value above max gives max.
            return min;
        }
    }
}
