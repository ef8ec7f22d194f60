using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Small array and sequence helpers the language service uses on the engine's results: projecting,
/// filtering, finding the first match and comparing arrays. A null input counts as empty.
/// </summary>
internal static class CollectionHelpers
{
	/// <summary>Turns one item into another.</summary>
	public delegate TResult Projection<T, TResult>(T item);

	/// <summary>Projects every item, keeping the order.</summary>
	public static TResult[] Map<T, TResult>(IEnumerable<T> items, Projection<T, TResult> projection)
	{
		if (items == null)
			return new TResult[0];
		List<TResult> result = new List<TResult>();
		foreach (T item in items)
			result.Add(projection(item));
		return result.ToArray();
	}

	public static TResult[] q1<T, TResult>(IEnumerable<T> items, Projection<T, TResult> projection)
	{
		return Map(items, projection);
	}

	public static TResult[] Convert<T, TResult>(IEnumerable<T> items, Projection<T, TResult> projection)
	{
		return Map(items, projection);
	}

	/// <summary>Projects the items lazily.</summary>
	public static IEnumerable<TResult> Select<T, TResult>(IEnumerable<T> items, Projection<T, TResult> projection)
	{
		if (items == null)
			yield break;
		foreach (T item in items)
			yield return projection(item);
	}

	/// <summary>Projects the items for which the filter holds.</summary>
	public static IEnumerable<TResult> r<T, TResult>(IEnumerable<T> items, Projection<T, TResult> projection, Predicate<T> filter)
	{
		if (items == null)
			yield break;
		foreach (T item in items)
			if (filter(item))
				yield return projection(item);
	}

	public static T[] ToArray<T>(IEnumerable<T> items)
	{
		return items == null ? new T[0] : items.ToArray();
	}

	/// <summary>The first item the predicate accepts, or defaultValue when none does.</summary>
	public static T Find<T>(IEnumerable<T> items, Predicate<T> predicate, T defaultValue)
	{
		if (items != null)
			foreach (T item in items)
				if (predicate(item))
					return item;
		return defaultValue;
	}

	/// <summary>All items of the sequences in order, each value once.</summary>
	public static T[] Combine<T>(IEnumerable<T>[] sequences)
	{
		List<T> result = new List<T>();
		HashSet<T> seen = new HashSet<T>();
		if (sequences != null)
			foreach (IEnumerable<T> sequence in sequences)
				if (sequence != null)
					foreach (T item in sequence)
						if (seen.Add(item))
							result.Add(item);
		return result.ToArray();
	}

	/// <summary>
	/// True when both arrays hold equal items in the same order (two nulls are equal; null and an
	/// array are not). A null comparer uses the default equality.
	/// </summary>
	public static bool ArraysEqual<T>(T[] left, T[] right, IEqualityComparer<T> comparer)
	{
		if (left == null || right == null)
			return left == right;
		if (left.Length != right.Length)
			return false;
		comparer = comparer ?? EqualityComparer<T>.Default;
		for (int i = 0; i < left.Length; i++)
			if (!comparer.Equals(left[i], right[i]))
				return false;
		return true;
	}
}
