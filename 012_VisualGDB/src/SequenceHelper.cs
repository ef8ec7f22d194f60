using System.Collections;
using System.Collections.Generic;
using System.Linq;

/// <summary>Helpers for the sequences that COM collections and the engine hand out.</summary>
internal static class SequenceHelper
{
	/// <summary>The items of a sequence as an array (an empty array for null).</summary>
	public static T[] ToArray<T>(IEnumerable<T> items)
	{
		return items == null ? new T[0] : items.ToArray();
	}

	/// <summary>The items of several sequences one after the other; null sequences are skipped.</summary>
	public static IEnumerable<T> Concat<T>(IEnumerable<T>[] sequences)
	{
		if (sequences == null)
			yield break;
		foreach (var sequence in sequences)
		{
			if (sequence == null)
				continue;
			foreach (var item in sequence)
				yield return item;
		}
	}

	/// <summary>The items of an untyped (COM) collection as T.</summary>
	public static IEnumerable<T> Cast<T>(IEnumerable items)
	{
		return items == null ? Enumerable.Empty<T>() : items.Cast<T>();
	}

	/// <summary>A copy of the items taken now, so the collection may change while the copy is walked.</summary>
	public static List<T> Snapshot<T>(IEnumerable<T> items)
	{
		return items == null ? new List<T>() : new List<T>(items);
	}
}
