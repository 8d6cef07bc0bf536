/*
 * Extension methods for plain arrays: conversion, iteration, appending, removal by condition,
 * value or index, and lookup. Apart from ForEach, they return a new array or value rather than
 * changing the input, with the one exception noted at the Resize step. A null array counts as
 * empty in Add, gives null or default(T) from ConvertAll, Remove and Find, is skipped by ForEach,
 * and makes RemoveAt throw. Predicates go through ParameterHelper.CheckNull before the array is
 * checked, so a null predicate throws even when the array is null.
 */
using System;
using System.Linq;
using DRAREREX.Misc;

namespace DRAREREX.Misc.Array
{
    /// <summary>
    /// Дополнительные функции с массивами
    /// </summary>
    public static class ArrayHelper
    {
        /// <summary>
        /// Конвертор массивов
        /// </summary>
        public static TOutput[] ConvertAll<T, TOutput>(this T[] array, Converter<T, TOutput> converter)
        {
            if (array == null)
                return null;
            return System.Array.ConvertAll(array, converter);
        }

        /// <summary>
        /// Выполнить действие с массивом
        /// </summary>
        public static void ForEach<T>(this T[] array, Action<T> action)
        {
            if (array == null)
                return;
            System.Array.ForEach(array, action);
        }

        /// <summary>
        /// Добавление к массиву
        /// </summary>
        public static T[] Add<T>(this T[] array1, T[] array2)
        {
            if (array1 == null)
                array1 = new T[0];
            if (array2 == null)
                array2 = new T[0];
            T[] res = array1;
            // Resize points res at a new, longer array holding array1's items, and array1 itself
            // is left alone. If array2 is empty, the length does not change and res stays the same
            // instance as array1. Example: [1,2] plus [3] gives [1,2,3].
            System.Array.Resize(ref res, array1.Length + array2.Length);
            System.Array.Copy(array2, 0, res, array1.Length, array2.Length);
            return res;
        }

        /// <summary>
        /// Добавление к массиву
        /// </summary>
        public static T[] Add<T>(this T[] array, T item)
        {
            return Add<T>(array, new T[] { item });
        }

        /// <summary>
        /// Удаление элементов, удовлетворяющих условию
        /// </summary>
        public static T[] Remove<T>(this T[] array, Func<T, bool> predicate)
        {
            ParameterHelper.CheckNull(predicate);
            if (array == null)
                return null;
            return array.Where(t => !predicate(t)).ToArray();
        }

        /// <summary>
        /// Найти первый элемент, удовлетворяющих условию
        /// </summary>
        public static T Find<T>(this T[] array, Func<T, bool> predicate)
        {
            ParameterHelper.CheckNull(predicate);
            if (array == null)
                return default(T);
            return array.FirstOrDefault(predicate);
        }

        /// <summary>
        /// Удаление элементов, равных заданному
        /// </summary>
        public static T[] Remove<T>(this T[] array, T element)
        {
            // object.Equals treats two nulls as equal and compares boxed value types by value, so
            // every equal occurrence is dropped. Example: [1,2,1] with 1 removed gives [2].
            return Remove(array, t => object.Equals(t, element));
        }

        /// <summary>
        /// Удаление по индексу
        /// </summary>
        public static T[] RemoveAt<T>(this T[] array, int index)
        {
            ParameterHelper.CheckNull(array);
            // An index outside the array matches no position, so a full copy comes back and no
            // error is raised.
            return array.Where((t, i) => i != index).ToArray();
        }
    }
}
