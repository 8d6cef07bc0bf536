using System;
using System.Linq;

namespace DRAREREX.Misc.Array
{
    /// <summary>
    /// Array extension helpers. Most of them accept a null array.
    /// </summary>
    public static class ArrayHelper
    {
        public static TOutput[] ConvertAll<T, TOutput>(this T[] array, Converter<T, TOutput> converter)
        {
            // A null array gives null, not an empty array.
            return (array != null)
                ? System.Array.ConvertAll(array, converter)
                : null;
        }

        public static void ForEach<T>(this T[] array, Action<T> action)
        {
            if (array != null)
                System.Array.ForEach(array, action);
        }

        /// <summary>
        /// Add array2 to array1. Returns new array. array1 is not modified.
        /// </summary>
        /// <typeparam name="T">Type of array elements.</typeparam>
        /// <param name="array1">Array of elements.</param>
        /// <param name="array2">Array of elements.</param>
        /// <returns>new array.</returns>
        public static T[] Add<T>(this T[] array1, T[] array2)
        {
            // Null inputs count as empty, so Add(null, null) returns an empty array.
            if (array1 == null) array1 = new T[0];
            if (array2 == null) array2 = new T[0];
            // Resizing a copy, since Array.Resize keeps the same array when the length does not
            // change; the caller's array1 is never returned or changed.
            T[] array = (T[])array1.Clone();
            System.Array.Resize(ref array, array1.Length + array2.Length);
            System.Array.Copy(array2, 0, array, array1.Length, array2.Length);
            return array;
        }

        public static T[] Add<T>(this T[] array, T item)
        {
            return Add(array, new T[] { item });
        }

        /// <summary>
        /// Returns a new array without the matching elements. A null array gives null, and a null
        /// predicate throws.
        /// </summary>
        public static T[] Remove<T>(this T[] array, Func<T, bool> predicate)
        {
            ParameterHelper.CheckNull(predicate);
            return (array != null)
                ? array.Where(t => !predicate(t)).ToArray()
                : null;
        }

        public static T[] Remove<T>(this T[] array, T element)
        {
            return Remove(array, t => object.Equals(t, element));
        }

        /// <summary>
        /// An index outside the array removes nothing and returns a copy. A null array throws.
        /// </summary>
        public static T[] RemoveAt<T>(this T[] array, int index)
        {
            ParameterHelper.CheckNull(array);
            return array.Where((t, i) => i != index).ToArray();
        }

        /// <summary>
        /// Returns default(T) when the array is null or nothing matches.
        /// </summary>
        public static T Find<T>(this T[] array, Func<T, bool> predicate)
        {
            ParameterHelper.CheckNull(predicate);
            return (array != null)
                ? array.FirstOrDefault(predicate)
                : default(T);
        }
    }
}
