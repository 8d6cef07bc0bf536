using System;
using System.Collections.Generic;
using System.Linq;

namespace DRAREREX.Misc.Array
{
    /// <summary>
    /// Методы расширения для массивов.
    /// </summary>
    public static class ArrayHelper
    {
        /// <summary>
        /// Returns null for a null array rather than throwing, unlike System.Array.ConvertAll.
        /// </summary>
        public static TOutput[] ConvertAll<T, TOutput>(this T[] array, Converter<T, TOutput> converter)
        {
            if (array != null)
            {
                return System.Array.ConvertAll<T, TOutput>(array, converter);
            }

            return null;
        }

        /// <summary>
        /// Выполняет заданное действие над каждым элементом массива.
        /// </summary>
        /// <typeparam name="T">Тип элементов массива.</typeparam>
        /// <param name="array">Обрабатываемый массив.</param>
        /// <param name="action">Делегат, выполняемый для каждого элемента массива.</param>
        public static void ForEach<T>(this T[] array, Action<T> action)
        {
            // A null array is a no-op.
            if (array != null)
            {
                System.Array.ForEach<T>(array, action);
            }
        }

        /// <summary>
        /// Расширяет массив элементами другого массива.
        /// </summary>
        /// <typeparam name="T">Тип элементов массива.</typeparam>
        /// <param name="array1">Расширяемый массив.</param>
        /// <param name="array2">Массив, элементы которого добавялеются к расширяемому.</param>
        /// <returns>Расширенный массив.</returns>
        public static T[] Add<T>(this T[] array1, T[] array2)
        {
            // Проверяем массивы на null.
            if (array1 == null)
            {
                // A null on either side counts as empty, so the result is never null.
                array1 = new T[0];
            }
            if (array2 == null)
            {
                array2 = new T[0];
            }

            // Resize allocates a new array when the length changes, so array1 itself is not
            // changed; when array2 is empty it returns array1 itself.
            T[] result = array1;

            // Расширяем массив.
            System.Array.Resize<T>(ref result, array1.Length + array2.Length);

            // Копируем элементы.
            System.Array.Copy(array2, 0, result, array1.Length, array2.Length);

            return result;
        }

        /// <summary>
        /// Расширяет массив элементом.
        /// </summary>
        /// <typeparam name="T">Тип элементов массива.</typeparam>
        /// <param name="array">Расширяемый массив.</param>
        /// <param name="item">Добавляемый элемент.</param>
        /// <returns>Расширенный массив.</returns>
        public static T[] Add<T>(this T[] array, T item)
        {
            // Always appends exactly one element, even a null item.
            return array.Add(new T[] { item });
        }

        /// <summary>
        /// Удаляет элементы из массива, удовлетворяющие условию.
        /// </summary>
        /// <typeparam name="T">Тип элементов массива.</typeparam>
        /// <param name="array">Обрабатываемый массив.</param>
        /// <param name="predicate">Условие отбора элементов для удаления.</param>
        /// <returns>Массив, не содержащий удаляемых элементов.</returns>
        public static T[] Remove<T>(this T[] array, Func<T, bool> predicate)
        {
            // The predicate is checked before the array, so a null predicate throws even for a
            // null array.
            ParameterHelper.CheckNull(predicate);

            if (array != null)
            {
                // Always returns a new array, even if nothing was removed.
                return array.Where(t => !predicate(t)).ToArray();
            }

            return null;
        }

        /// <summary>
        /// Удаляет указанный элеменет из массива.
        /// </summary>
        /// <typeparam name="T">Тип элементов массива.</typeparam>
        /// <param name="array">Обрабатываемый массив.</param>
        /// <param name="element">Элемент, удаляемый из массива.</param>
        /// <returns>Массив, не содержащий удаляемый элемент.</returns>
        public static T[] Remove<T>(this T[] array, T element)
        {
            // object.Equals matches nulls with each other and uses the element type's Equals
            // override.
            return array.Remove(t => object.Equals(t, element));
        }

        /// <summary>
        /// Удаляет элемент из массива с указанным индексом.
        /// </summary>
        /// <typeparam name="T">Тип элементов массива.</typeparam>
        /// <param name="array">Обрабатываемый массив.</param>
        /// <param name="index">Индекс удаляемого элемента.</param>
        /// <returns>Массив, не содержащий удаляемый элемент.</returns>
        public static T[] RemoveAt<T>(this T[] array, int index)
        {
            // An index out of range removes nothing and gives a copy of the array.
            ParameterHelper.CheckNull(array);

            // Используем Linq для отфильтровки элементов.
            return array.Where((t, i) => i != index).ToArray();
        }

        /// <summary>
        /// Ищет первый элемент массива, удовлетворяющий условию.
        /// </summary>
        /// <typeparam name="T">Тип элементов массива.</typeparam>
        /// <param name="array">Обрабатываемый массив.</param>
        /// <param name="predicate">Условие отбора элементов.</param>
        /// <returns>Первый найденный элемент. В случае если таких элементов не найдено,
        /// которые удовлетворяют услвиям, возвращается значения по умолчанию для текущего типа.</returns>
        public static T Find<T>(this T[] array, Func<T, bool> predicate)
        {
            // A null array returns default(T), which for reference types cannot be told apart from
            // a found null element.
            ParameterHelper.CheckNull(predicate);

            if (array != null)
            {
                return array.FirstOrDefault(predicate);
            }

            return default(T);
        }
    }
}
