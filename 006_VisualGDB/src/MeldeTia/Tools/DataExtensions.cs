using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace MeldeTia.Tools
{
	/// <summary>
	/// Null-tolerant helpers for arrays, lists, dictionaries and strings.
	/// </summary>
	public static class DataExtensions
	{
		public static T[] EnsureNotNull<T>(this T[] array) => array ?? new T[0];

		/// <summary>The parts of the text between the separators, without the empty ones.</summary>
		public static string[] SplitRemovingEmpty(this string text, char[] separators) => text.Split(separators, StringSplitOptions.RemoveEmptyEntries);

		public static List<T> EnsureNotNull<T>(this List<T> list) => list ?? new List<T>();

		public static IEnumerable<T> EnsureNotNull<T>(this IEnumerable<T> sequence) => sequence ?? Enumerable.Empty<T>();

		public static IList EnsureNotNull(this IList list) => list ?? new object[0];

		/// <summary>True when the array is there and holds at least one item.</summary>
		public static bool HasData<T>(this T[] array) => array != null && array.Length > 0;

		/// <summary>The items of the sequence as a set compared by the given comparer (the default one when null).</summary>
		public static HashSet<T> ToHashSet2<T>(this IEnumerable<T> sequence, IEqualityComparer<T> comparer) => new HashSet<T>(sequence, comparer ?? EqualityComparer<T>.Default);

		/// <summary>For collections that are both a list and a sequence (ObservableCollection...), which the two above can't tell apart.</summary>
		public static IEnumerable<T> EnsureNotNull<T>(this Collection<T> collection) => (IEnumerable<T>)collection ?? Enumerable.Empty<T>();

		public static bool IsNullOrEmpty<T>(this ICollection<T> collection) => collection == null || collection.Count == 0;

		public static bool IsNullOrEmpty(this string str) => string.IsNullOrEmpty(str);

		public static string NullIfEmpty(this string str) => string.IsNullOrEmpty(str) ? null : str;
		public static string ReplaceIfNullOrEmpty(this string str, string replacement) => string.IsNullOrEmpty(str) ? replacement : str;

		/// <summary>The largest selected value, or null for an empty (or null) sequence.</summary>
		public static int? MaxOrDefault<T>(this IEnumerable<T> sequence, Func<T, int> selector)
		{
			int? result = null;
			foreach (var item in sequence ?? Enumerable.Empty<T>())
			{
				int value = selector(item);
				if (result == null || value > result.Value)
					result = value;
			}
			return result;
		}

		public static T[] NullIfEmpty<T>(this T[] array) => array == null || array.Length == 0 ? null : array;

		/// <summary>True for a string that holds anything but white space.</summary>
		public static bool IsNonTrivial(this string str) => !string.IsNullOrWhiteSpace(str);

		/// <summary>Returns <paramref name="value"/> unless it is null or empty, else the fallback.</summary>
		public static string OverrideIfDefault(this string value, string fallback) => string.IsNullOrEmpty(value) ? fallback : value;

		public static bool ContainsInsensitive(this string str, string part) => str != null && str.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;

		public static bool EqualsInsensitive(this string str, string other) => string.Equals(str, other, StringComparison.OrdinalIgnoreCase);

		/// <summary>
		/// A copy of <paramref name="dictionary"/> without the entries that <paramref name="entries"/>
		/// holds with the same value (the same key with another value stays); null stays null.
		/// </summary>
		public static Dictionary<string, string> Subtract(this Dictionary<string, string> dictionary, IEnumerable<KeyValuePair<string, string>> entries)
		{
			if (dictionary == null)
				return null;
			var result = new Dictionary<string, string>(dictionary, dictionary.Comparer);
			foreach (var kv in entries ?? Enumerable.Empty<KeyValuePair<string, string>>())
			{
				if (kv.Key != null && result.TryGetValue(kv.Key, out var value) && value == kv.Value)
					result.Remove(kv.Key);
			}
			return result;
		}

		public static TResult[] ArraySelect<T, TResult>(this IEnumerable<T> sequence, Func<T, TResult> selector) => sequence.Select(selector).ToArray();

		public static T[] ArrayWhere<T>(this IEnumerable<T> sequence, Func<T, bool> predicate) => sequence.Where(predicate).ToArray();

		public static IEnumerable<T> WhereNotNull<T>(this IEnumerable<T> sequence) where T : class => sequence.Where(x => x != null);

		public static T[] WhereNotNullArray<T>(this IEnumerable<T> sequence) where T : class => sequence.Where(x => x != null).ToArray();

		public static IEnumerable<T> AppendSlow<T>(this IEnumerable<T> sequence, T item) => sequence.Concat(new[] { item });

		public static IEnumerable<T> PrependSlow<T>(this IEnumerable<T> sequence, T item) => new[] { item }.Concat(sequence);

		public static void AddIfNotNull<T>(this List<T> list, T item) where T : class
		{
			if (item != null)
				list.Add(item);
		}

		/// <summary>Returns the element at <paramref name="index"/>, or the default value when the index is out of range or the sequence is null.</summary>
		public static T TryGet<T>(this IEnumerable<T> sequence, int index)
		{
			if (sequence == null || index < 0)
				return default(T);
			if (sequence is IList<T> list)
				return index < list.Count ? list[index] : default(T);
			return sequence.ElementAtOrDefault(index);
		}

		/// <summary>Gives the element at <paramref name="index"/> and true, or the default value and false when the index is out of range or the list is null.</summary>
		public static bool TryGet<T>(this IList<T> list, int index, out T value)
		{
			bool found = list != null && index >= 0 && index < list.Count;
			value = found ? list[index] : default(T);
			return found;
		}

		/// <summary>The element at <paramref name="index"/>, or null when the index is out of range or the list is null.</summary>
		public static T? TryGet2<T>(this IList<T> list, int index) where T : struct
		{
			if (list == null || index < 0 || index >= list.Count)
				return null;
			return list[index];
		}

		public static TValue GetOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dict, TKey key, TValue defaultValue = default(TValue))
		{
			TValue value;
			if (dict == null || key == null || !dict.TryGetValue(key, out value))
				return defaultValue;
			return value;
		}

		public static TValue GetOrInsert<TKey, TValue>(this IDictionary<TKey, TValue> dict, TKey key, Func<TKey, TValue> factory)
		{
			TValue value;
			if (!dict.TryGetValue(key, out value))
				dict[key] = value = factory(key);
			return value;
		}

		public static TValue GetOrInsertNew<TKey, TValue>(this IDictionary<TKey, TValue> dict, TKey key) where TValue : new()
			=> dict.GetOrInsert(key, k => new TValue());

		/// <summary>Builds a dictionary where a later element replaces an earlier one with the same key (instead of throwing).</summary>
		public static Dictionary<TKey, TSource> ToOverridingDictionary<TKey, TSource>(this IEnumerable<TSource> sequence, Func<TSource, TKey> keySelector, IEqualityComparer<TKey> comparer = null)
			=> sequence.ToOverridingDictionary(keySelector, x => x, comparer);

		public static Dictionary<TKey, TValue> ToOverridingDictionary<TKey, TValue, TSource>(this IEnumerable<TSource> sequence, Func<TSource, TKey> keySelector, Func<TSource, TValue> valueSelector, IEqualityComparer<TKey> comparer = null)
		{
			var result = new Dictionary<TKey, TValue>(comparer ?? EqualityComparer<TKey>.Default);
			foreach (var item in sequence)
				result[keySelector(item)] = valueSelector(item);
			return result;
		}

		public static HashSet<T> ToHashSet<T>(IEnumerable<T> sequence, IEqualityComparer<T> comparer) => new HashSet<T>(sequence, comparer ?? EqualityComparer<T>.Default);

		/// <summary>Splits "key&lt;separator&gt;value" at the first separator; without one the whole string is the key and the value is null.</summary>
		public static KeyValuePair<string, string> SplitToKeyValueAt(this string str, char separator)
		{
			int idx = str.IndexOf(separator);
			if (idx < 0)
				return new KeyValuePair<string, string>(str, null);
			return new KeyValuePair<string, string>(str.Substring(0, idx), str.Substring(idx + 1));
		}

		/// <summary>Like <see cref="SplitToKeyValueAt"/>, but a line starting with '#' (after white space) or without the separator gives an empty pair.</summary>
		public static KeyValuePair<string, string> TryGetKeyValuePairIfNotCommented(this string line, char separator)
		{
			if (line == null || line.TrimStart().StartsWith("#") || line.IndexOf(separator) < 0)
				return default(KeyValuePair<string, string>);
			return line.SplitToKeyValueAt(separator);
		}

		/// <summary>Index of the last element of a sorted list that compares less than or equal to <paramref name="key"/>, or -1 when none does.</summary>
		public static int BinarySearchForLowerBound<T, TKey>(this IList<T> list, TKey key, Func<T, TKey, int> compare)
		{
			int lo = 0, hi = list.Count - 1, found = -1;
			while (lo <= hi)
			{
				int mid = lo + (hi - lo) / 2;
				if (compare(list[mid], key) <= 0)
				{
					found = mid;
					lo = mid + 1;
				}
				else
					hi = mid - 1;
			}
			return found;
		}

		public static int IndexOf(byte[] data, byte value, int start, int maxLength)
		{
			int end = (int)Math.Min(data.Length, (long)start + maxLength);
			for (int i = start; i < end; i++)
				if (data[i] == value)
					return i;
			return -1;
		}

		public static int? IndexOf<T>(this IEnumerable<T> sequence, Func<T, bool> predicate)
		{
			int i = 0;
			foreach (var item in sequence.EnsureNotNull())
			{
				if (predicate(item))
					return i;
				i++;
			}
			return null;
		}
	}
}
