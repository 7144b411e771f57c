/*
 * Static array helpers for shallow copying through Array.Clone, ordered element comparison,
 * concatenation, slicing and an empty check. Join uses Clone when one side is null or empty, so it
 * returns a new array (or null) rather than either input.
 */
using System;

namespace Tallavel.Utilities
{
	public static class ArrayUtility
	{
		public static Array Clone(Array array)
		{
			return array?.Clone() as Array;
		}

		public static T[] Clone<T>(T[] array)
		{
			return array?.Clone() as T[];
		}

		/// <summary>
		/// Compares two arrays element by element
		/// </summary>
		public static int Compare<TComparable>(TComparable[] array1, TComparable[] array2, int start = 0, int length = 0) where TComparable : IComparable<TComparable>
		{
			// Null orders before any array and empty before non-empty; both checks run before
			// start and length are applied.
			if (array1 == null)
			{
				if (array2 != null)
				{
					return -1;
				}

				return 0;
			}

			if (array2 == null)
			{
				return 1;
			}

			if (array1.Length == 0)
			{
				if (array2.Length != 0)
				{
					return -1;
				}

				return 0;
			}

			if (array2.Length == 0)
			{
				return 1;
			}

			var result = 0;
			// A length of 0 means compare to the end of the longer array; if start is past both
			// ends the loop never runs and 0 is returned.
			for (var i = start; (i < array1.Length || i < array2.Length) && (length == 0 || i < start + length); i++)
			{
				var testValue = default(TComparable);
				if (i < array1.Length)
				{
					testValue = array1[i];
				}
				else
				{
					// Running out of array1 first makes it the smaller, e.g. [1,2] against [1,2,3]
					// returns -1 at i=2.
					return -1;
				}

				TComparable testValue2;
				if (i < array2.Length)
				{
					testValue2 = array2[i];
				}
				else
				{
					return 1;
				}

				result = testValue.CompareTo(testValue2);
				if (result != 0)
				{
					// The element's own CompareTo result is returned as is, so callers should test
					// its sign rather than expect exactly -1 or 1.
					return result;
				}
			}

			return result;
		}

		/// <summary>
		/// Create a new Array from existing arrays
		/// </summary>
		public static T[] Join<T>(this T[] array1, params T[] array2)
		{
			if (array2 == null || array2.Length == 0)
			{
				return Clone(array1);
			}

			if (array1 == null || array1.Length == 0)
			{
				return Clone(array2);
			}

			var retVal = new T[array1.Length + array2.Length];
			var i = 0;
			for (; i < array1.Length; i++)
			{
				retVal[i] = array1[i];
			}

			for (; i < array1.Length + array2.Length; i++)
			{
				retVal[i] = array2[i - array1.Length];
			}

			return retVal;
		}

		public static T[] Subset<T>(T[] array, int start = 0, int length = 0)
		{
			if (array == null)
			{
				return null;
			}

			if (start >= array.Length)
			{
				return new T[0];
			}

			if (start < 0)
			{
				start = 0;
			}

			// Zero or negative length means the rest of the array, and the size is capped by what
			// is left: 5 elements, start 3, length 10 gives 2.
			if (length <= 0)
			{
				length = array.Length - start;
			}

			var idx = 0;
			var retVal = new T[Math.Min(length, array.Length - start)];
			for (var i = start; i < array.Length && idx < length; i++)
			{
				retVal[idx++] = array[i];
			}

			return retVal;
		}

		public static bool IsNullOrEmpty<T>(T[] array)
		{
			if (array == null || array.Length == 0)
			{
				return true;
			}

			return false;
		}
	}

}
