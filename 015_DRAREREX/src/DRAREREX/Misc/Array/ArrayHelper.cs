/*
 * Null-tolerant extension methods for arrays. Most of them treat a null array as empty or pass the
 * null through. Every method that changes contents returns a new array and leaves the given one as
 * it was, so callers must use the return value.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DRAREREX.Misc.Array
{
	public static class ArrayHelper
	{
		public static TOutput[] ConvertAll<T, TOutput>(this T[] array, Converter<T, TOutput> converter)
		{
			if (array != null) {
				// System.Array is written out in full because inside the namespace
				// DRAREREX.Misc.Array the bare name Array resolves to that namespace.
				return System.Array.ConvertAll(array, converter);
			} else {
				return null;
			}
		}
	
		public static void ForEach<T>(this T[] array, Action<T> action)
		{
			if (array != null) {
				System.Array.ForEach(array, action);
			}
		}
	
		public static T[] Add<T>(this T[] array1, T[] array2)
		{
			if (array1 == null) {
				array1 = new T[0];
			}
			if (array2 == null) {
				array2 = new T[0];
			}
			// Resizing a copy, since Array.Resize keeps the same array when the length does not
			// change; array1 itself is never returned or changed.
			T[] resultArray = (T[])array1.Clone();
			// Example: [1,2] plus [3] is cloned to [1,2] and resized to [1,2,0], then the copy
			// below fills index 2 to give [1,2,3].
			System.Array.Resize(ref resultArray, (array1.Length + array2.Length));
			System.Array.Copy(array2, 0, resultArray, array1.Length, array2.Length);
			return resultArray;
		}

		public static T[] Add<T>(this T[] array, T item)
		{
            return Add(array, new T[] { item });
		}
	
		public static T[] Remove<T>(this T[] array, Func<T, bool> predicate)
		{
			// The predicate is checked before the array, so a null predicate throws even when the
			// array is null.
			ParameterHelper.CheckNull(predicate);
			if (array != null) {
				return array.Where(t => !(predicate(t))).ToArray();
			} else {
				return null;
			}
		}
	
		public static T[] Remove<T>(this T[] array, T element)
		{
			// object.Equals also matches nulls, and every equal element is removed, e.g. [1,2,1]
			// without 1 gives [2].
			return array.Remove(t => object.Equals(t, element));
		}
	
		public static T[] RemoveAt<T>(this T[] array, int index)
		{
			ParameterHelper.CheckNull(array);
			// Filtering by position means an index outside the array removes nothing and returns a
			// copy; [a,b,c] with index 1 gives [a,c].
			return array.Where((t, i) => (i != index)).ToArray();
		}
	
		public static T Find<T>(this T[] array, Func<T, bool> predicate)
		{
			ParameterHelper.CheckNull<Func<T, bool>>(predicate);
			if (array != null) {
				// Returns the first match, or default(T) both when nothing matches and when the
				// array is null.
				return array.FirstOrDefault(predicate);
			} else {
				return default(T);
			}
		}
	}
}
