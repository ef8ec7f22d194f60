/*
 * Static helpers that build, filter, compare and convert sequences, arrays and byte buffers,
 * mostly taking Projection delegates as converters and predicates. The lazy helpers are iterator
 * methods, so their null checks and callbacks run only when the result is enumerated. ToArray,
 * ToList, the dictionary builders and the counting helpers do their work at once. Many helpers
 * treat a null source as empty. ApplyCollectionChange replays one collection-changed event onto a
 * parallel list, so that list must already match the source before each event. The helpers share
 * no state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Text;

public static class CollectionUtilities
{
  public delegate _ReturnType ResultFactory<_ReturnType> ();

  /// <summary>
  /// Projection maps one value to another; throughout this class it serves as a converter, and with
  /// a bool result as a predicate.
  /// </summary>
  public delegate _DestType Projection<_SourceType, _DestType> (_SourceType value);

  public delegate void ArgumentAction<_ArgType> (_ArgType argument);

  /// <summary>
  /// Yields the items of each source in argument order and skips null sources; for example,
  /// Concat(a, null, b) yields all of a, then all of b.
  /// </summary>
  public static IEnumerable<_Ty> Concat<_Ty> (params IEnumerable<_Ty>[] sources)
  {
    foreach (var source in sources)
    {
      var sourceCopy = source;

      if (sourceCopy == null)
      {
        continue;
      }

      foreach (_Ty item in sourceCopy)
      {
        yield return item;
      }
    }
  }

  public static IEnumerable<_DestType> Cast<_DestType> (IEnumerable source)
  {
    foreach (var item in source)
    {
      // The is test drops elements of other types and also null elements, so the result may be
      // shorter than source instead of throwing on a bad cast.
      if (item is _DestType)
      {
        yield return (_DestType)item;
      }
    }
  }

  /// <summary>
  /// Because this is an iterator, the null check and each converter call happen only during
  /// enumeration, once per element per pass.
  /// </summary>
  public static IEnumerable<_DestType> Select<_SourceType, _DestType> (IEnumerable<_SourceType> source, Projection<_SourceType, _DestType> converter)
  {
    if (source == null)
    {
      yield break;
    }

    foreach (var copiedSource in source)
    {
      yield return converter (copiedSource);
    }
  }

  public static _DestType[] SelectToArray<_SourceType, _DestType> (_SourceType[] source, Projection<_SourceType, _DestType> converter)
  {
    // Unlike WhereSelectToArray, a null array here gives null rather than an empty array.
    if (source == null)
    {
      return null;
    }

    var converted = new _DestType[source.Length];
    for (int i = 0; i < source.Length; ++i)
    {
      converted[i] = converter (source[i]);
    }

    return converted;
  }

  /// <summary>
  /// Keeps the first element with the highest mapped value, because a later tie fails the strict
  /// greater-than test; for values 3, 7, 7 the first 7 is returned. Elements rejected by predicate
  /// are never mapped, and when no element is chosen the result is default(_SourceType).
  /// </summary>
  public static _SourceType MaxBy<_SourceType> (IEnumerable<_SourceType> source, Projection<_SourceType, int> mappedVal, Projection<_SourceType, bool> predicate = null)
  {
    var maxVal = int.MinValue;

    _SourceType maxElem = default(_SourceType);
    foreach (_SourceType el in source)
    {
      if (predicate != null)
      {
        if (!predicate (el))
        {
          continue;
        }
      }

      var currentVal = mappedVal (el);
      if (currentVal > maxVal)
      {
        maxVal = currentVal;
        maxElem = el;
      }
    }

    return maxElem;
  }

  public static IEnumerable<_DestType> WhereSelect<_SourceType, _DestType> (IEnumerable<_SourceType> source, Projection<_SourceType, _DestType> converter, Projection<_SourceType, bool> condition)
  {
    if (source == null)
    {
      yield break;
    }

    foreach (_SourceType el in source)
    {
      // A null condition lets every element through, so the call then acts like Select.
      if (condition != null)
      {
        if (!condition (el))
        {
          continue;
        }
      }

      yield return converter (el);
    }
  }

  public static _DestType[] WhereSelectToArray<_SourceType, _DestType> (IEnumerable<_SourceType> source, Projection<_SourceType, _DestType> converter, Projection<_SourceType, bool> condition = null)
  {
    // ToArray turns a null source into an empty array, so this never returns null.
    return ToArray (WhereSelect (source, converter, condition));
  }

  /// <summary>
  /// Same filtering and projection as WhereSelect, but for non-generic sequences, with both
  /// callbacks receiving each element as object.
  /// </summary>
  public static IEnumerable<_DestType> SelectUntyped<_DestType> (IEnumerable source, Projection<object, _DestType> converter, Projection<object, bool> condition = null)
  {
    if (source == null)
    {
      yield break;
    }

    foreach (var el in source)
    {
      if (condition != null)
      {
        if (!condition (el))
        {
          continue;
        }
      }

      yield return converter (el);
    }
  }

  public static int CountWhere<_SourceType> (IEnumerable<_SourceType> source, Projection<_SourceType, bool> condition)
  {
    if (source == null)
    {
      return 0;
    }

    var count = 0;
    // Unlike the other predicates here, condition has no null default and must be set whenever
    // source has elements.
    foreach (_SourceType el in source)
    {
      if (condition (el))
      {
        ++count;
      }
    }

    return count;
  }

  /// <summary>
  /// Both the null-source case and the no-match case return defaultData.
  /// A null predicate returns the first item.
  /// </summary>
  public static _SrcType FirstWhereOrDefault<_SrcType> (IEnumerable<_SrcType> source, Projection<_SrcType, bool> predicate, _SrcType defaultData = default(_SrcType))
  {
    if (source == null)
    {
      return defaultData;
    }

    foreach (var item in source)
    {
      if (predicate != null && !predicate (item))
      {
        continue;
      }

      return item;
    }

    return defaultData;
  }

  /// <summary>
  /// Returns the index of the first element that satisfies predicate, or -1 when none does or
  /// either argument is null.
  /// </summary>
  public static int IndexOfArray<_SrcType> (_SrcType[] source, Projection<_SrcType, bool> predicate)
  {
    if (source == null || predicate == null)
    {
      return -1;
    }

    for (int i = 0; i < source.Length; ++i)
    {
      if (predicate (source [i]))
      {
        return i;
      }
    }

    return -1;
  }

  /// <summary>
  /// Same search as IndexOfArray, reading the list through its indexer.
  /// </summary>
  public static int IndexOfList<_SrcType> (List<_SrcType> source, Projection<_SrcType, bool> predicate)
  {
    if (source == null || predicate == null)
    {
      return -1;
    }

    for (int i = 0; i < source.Count; ++i)
    {
      if (predicate (source [i]))
      {
        return i;
      }
    }

    return -1;
  }

  public static bool ContainsItem<_Type> (IEnumerable<_Type> source, _Type item)
  {
    // Null is tested first so Equals is never called on a null item; a null item matches only null
    // elements, and otherwise the item's own Equals decides.
    if (item == null)
    {
      foreach (_Type curItem in source)
        if (curItem == null)
        {   
          return true;
        }
    }
    else
    {
      foreach (_Type curItem in source)
        if (item.Equals (curItem))
        {
          return true;
        }
    }

    return false;
  }

  public static _Type[] ToArray<_Type> (IEnumerable<_Type> source)
  {
    // A List is used because the length of an arbitrary sequence is not known up front; a null
    // source gives an empty array.
    var list = new List<_Type> ();

    if (source != null)
    {
      foreach (var item in source)
      {
        list.Add (item);
      }
    }

    return list.ToArray ();
  }

  public static List<_Type> ToList<_Type>(IEnumerable<_Type> source)
  {
      var list = new List<_Type>();

      if (source != null)
      {
          foreach (var item in source)
          {
              list.Add(item);
          }
      }

      return list;
  }

  public static bool SequenceEqual<_Type> (IEnumerable<_Type> first, IEnumerable<_Type> second, Func<_Type, _Type, bool> comparator = null)
  {
    // A null sequence gets a null enumerator and counts as empty, so null and an empty sequence
    // compare equal.
    using (var firstEnumerator = first != null ? first.GetEnumerator () : null)
    using (var secondEnumerator = second != null ? second.GetEnumerator () : null)
    {
      while (true)
      {
        // Both enumerators advance on every pass, and the sequences are equal only if they run out
        // on the same pass; for [1,2] against [1,2,3] the third pass finds only the second one
        // still going and returns false.
        bool firstNext = firstEnumerator != null ? firstEnumerator.MoveNext () : false;
        bool secondNext = secondEnumerator != null ? secondEnumerator.MoveNext () : false;

        if (!firstNext && !secondNext)
        {
          return true;
        }
        if (!firstNext || !secondNext)
        {
          return false;
        }

        var firstCurrent = firstEnumerator.Current;
        var secondCurrent = secondEnumerator.Current;

        // Null elements match only null elements, so comparator and Equals only ever see two
        // non-null values.
        if (firstCurrent == null && secondCurrent == null)
        {
          continue;
        }
        if (firstCurrent == null || secondCurrent == null)
        {
          return false;
        }

        if (comparator != null)
        {
          if (comparator (firstCurrent, secondCurrent))
          {
            continue;
          }
          return false;
        }

        if (!firstCurrent.Equals (secondCurrent))
        {
          return false;
        }
      }
    }
  }

  public static bool IsNullOrEmpty<Ty> (Ty[] source)
  {
    return source == null || source.Length == 0;
  }

  public static string Join<_SourceType> (IEnumerable<_SourceType> source, Projection<_SourceType, string> stringSelector, string delimiter = " ")
  {
    var stringBuilder = new StringBuilder ();

    // For example, a selector returning "a" and "b" with the default delimiter gives "a b".
    foreach (var element in source)
    {
      if (stringBuilder.Length != 0)
      {
        stringBuilder.Append (delimiter);
      }
      stringBuilder.Append (stringSelector (element));
    }

    return stringBuilder.ToString ();
  }

  /// <summary>
  /// Each element becomes a key; writing through the indexer lets a later duplicate overwrite the
  /// earlier entry instead of throwing, and without a selector every value is default(_ValueType).
  /// </summary>
  public static Dictionary<_KeyType, _ValueType> ToDictionary<_KeyType, _ValueType> (IEnumerable<_KeyType> source, Projection<_KeyType, _ValueType> selector = null)
  {
    var dic = new Dictionary<_KeyType, _ValueType> ();
    if (source != null)
    {
      foreach (var keyVal in source)
      {
        if (selector == null)
        {
          dic [keyVal] = default(_ValueType);
        }
        else
        {
          dic [keyVal] = selector(keyVal);
        }
      }
    }

    return dic;
  }

  public static Dictionary<_KeyType, _ValueType> ToDictionaryByPair<_KeyType, _ValueType, _InputType> (IEnumerable<_InputType> source, Projection<_InputType, KeyValuePair<_KeyType, _ValueType>> selector = null)
  {
    var dic = new Dictionary<_KeyType, _ValueType> ();
    if (source != null)
    {
      foreach (var elem in source)
      {
        // selector supplies both key and value for each element; when a key repeats, the last pair
        // wins.
        var keyVal = selector (elem);
        dic [keyVal.Key] = keyVal.Value;
      }
    }

    return dic;
  }

  public static Dictionary<string, _ValueType> ToDictionaryByName<_ValueType> (IEnumerable<string> source, bool caseSensitive, Projection<string, _ValueType> selector = null)
  {
    // With caseSensitive false, "Key" and "key" land in one entry that holds the later value.
    var dic = new Dictionary<string, _ValueType> (caseSensitive ? StringComparer.InvariantCulture : StringComparer.InvariantCultureIgnoreCase);

    if (source != null)
    {
      foreach (var keyVal in source)
      {
        if (selector == null)
        {
          dic [keyVal] = default(_ValueType);
        }
        else
        {
          dic [keyVal] = selector (keyVal);
        }
      }
    }

    return dic;
  }

  public static IEnumerable<_KeyType> Distinct<_KeyType> (IEnumerable<_KeyType> source)
  {
    if (source == null)
    {
      yield break;
    }

    // The dictionary serves as a seen-set, so only the first occurrence of each value is yielded,
    // in source order and lazily.
    var distinctTest = new Dictionary<_KeyType, bool> ();

    foreach (var item in source)
    {
      if (distinctTest.ContainsKey (item))
      {
        continue;
      }

      distinctTest [item] = true;
      yield return item;
    }
  }

  /// <summary>
  /// Both ends are included: Range(2, 4) yields 2, 3, 4, and end below start yields nothing.
  /// </summary>
  public static IEnumerable<int> Range (int start, int end)
  {
    for (int i = start; i <= end; ++i)
    {
      yield return i;
    }
  }

  public static _DestType[] RangeToArray<_DestType> (int start, int end, Projection<int, _DestType> selector)
  {
    if (end < start)
    {
      return new _DestType[0];
    }

    // Both bounds are included: start 3 and end 5 give length 3, with selector(3) in slot 0 and
    // selector(5) in slot 2.
    var range = new _DestType[end - start + 1];

    for (int i = start; i <= end; ++i)
    {
      range [i - start] = selector (i);
    }

    return range;
  }

  /// <summary>
  /// Two null arrays are equal and one null array is not; lengths must match before elements are
  /// compared pairwise, using EqualityComparer default when no comparator is given.
  /// </summary>
  public static bool ArraysEqual<_Ty> (_Ty[] first, _Ty[] second, IEqualityComparer<_Ty> comparator = null)
  {
    if (first == null && second == null)
    {
      return true;
    }
    if (first == null || second == null)
    {
      return false;
    }
    if (first.Length != second.Length)
    {
      return false;
    }

    if (comparator == null)
    {
      comparator = EqualityComparer<_Ty>.Default;
    }

    for (int i = 0; i < second.Length; ++i)
    {
      if (!comparator.Equals (first [i], second [i]))
      {
        return false;
      }
    }

    return true;
  }

  /// <summary>
  /// Same null and length rules as ArraysEqual, with direct byte comparison.
  /// </summary>
  public static bool BytesEqual (byte[] first, byte[] second)
  {
    if (first == null && second == null)
    {
      return true;
    }
    if (first == null || second == null)
    {
      return false;
    }
    if (first.Length != second.Length)
    {
      return false;
    }

    {
      for (int i = 0; i < second.Length; ++i)
      {
        if (first [i] != second [i])
        {
          return false;
        }
      }
    }

    return true;
  }

  public static int IndexOfBytes (byte[] source, byte[] pattern)
  {
    {
      // The last start tried is source.Length - pattern.Length, so source[i + j] stays in bounds;
      // a source of length 5 and a pattern of length 2 try starts 0 through 3. The first matching
      // start is returned, and an empty pattern matches at 0.
      for (int i = 0; i <= source.Length - pattern.Length; ++i)
      {
        var found = true;
        for (int j = 0; j < pattern.Length; ++j)
        {
          if (source [i + j] != pattern [j])
          {
            found = false;
            break;
          }
        }

        if (found)
        {
          return i;
        }
      }
    }

    return -1;
  }

  /// <summary>
  /// Mirrors one change from source onto target, converting new items with converter; indexes come
  /// straight from the event args, so target must be index-aligned with source before the call.
  /// </summary>
  public static void ApplyCollectionChange<TSource, TDest> (ObservableCollection<TSource> source, NotifyCollectionChangedEventArgs e, IList<TDest> target, Func<TSource, TDest> converter)
  {
    int index = 0;
    switch (e.Action)
    {
    case NotifyCollectionChangedAction.Add:
      index = e.NewStartingIndex;
      // Items go into consecutive positions starting at NewStartingIndex, keeping their order from
      // the event.
      foreach (var obj in e.NewItems.OfType<TSource> ())
      {
        target.Insert (index++, converter (obj));
      }
      break;
    case NotifyCollectionChangedAction.Remove:
      // Removes from the highest index down to OldStartingIndex so each RemoveAt still points at
      // an item of the removed block; OldStartingIndex 2 with 3 old items removes 4, then 3, then
      // 2.
      index = e.OldStartingIndex + e.OldItems.Count - 1;
      for (; index >= e.OldStartingIndex; index--)
      {
        target.RemoveAt (index);
      }
      break;
    case NotifyCollectionChangedAction.Replace:
      index = 0;
      for (; index < e.NewItems.Count; index++)
      {
        // Replaced items are overwritten in place starting at OldStartingIndex, one slot per new
        // item.
        target [e.OldStartingIndex + index] = converter ((TSource)e.NewItems [index]);
      }
      break;
    case NotifyCollectionChangedAction.Move:
      // Only single-item moves are handled; a move of several items throws.
      if (e.OldItems.Count != 1)
      {
        throw new Exception ("Moving multiple items is not implemented");
      }
      else if (target is ObservableCollection<TDest>)
      {
        var destCol = (ObservableCollection<TDest>)target;
        destCol.Move (e.OldStartingIndex, e.NewStartingIndex);
      }
      else
      {
        // For [A,B,C,D] moving index 1 to 3, removing B gives [A,C,D] and inserting at 3 gives
        // [A,C,D,B].
        var tmp = target [e.OldStartingIndex];
        target.RemoveAt (e.OldStartingIndex);
        // NewStartingIndex is the item's place after the move, as with ObservableCollection.Move.
        index = e.NewStartingIndex;

        target.Insert (index, tmp);
      }
      break;
    case NotifyCollectionChangedAction.Reset:
      // Reset only empties target; it does not copy source contents back in.
      target.Clear ();
      break;
    }
  }

  public static _Ty[] ConcatArrays<_Ty> (_Ty[] first, _Ty[] second)
  {
    // Null is returned only when both arrays are null; a single null array counts as empty, and
    // any other result is a new array.
    if (first == null && second == null)
    {
      return null;
    }

    var firstLength = first == null ? 0 : first.Length;
    var secondLength = second == null ? 0 : second.Length;

    var merged = new _Ty[firstLength + secondLength];

    if (firstLength != 0)
    {
      first.CopyTo (merged, 0);
    }
    if (secondLength != 0)
    {
      second.CopyTo (merged, firstLength);
    }

    return merged;
  }

  /// <summary>
  /// If the values are different then this function returns true and &gt; 0 or &lt; 0.
  /// if the values are the same it will return false and 0.
  /// This is so the return value can be used as a comparator function.
  /// </summary>
  /// <param name="a">value a</param>
  /// <param name="b">value b</param>
  /// <param name="result">!= 0 if a and b are different</param>
  /// <returns>result != 0</returns>
  public static bool CompareUnsigned (ulong a, ulong b, out int result)
  {
    result = a.CompareTo (b);
    return result != 0;
  }

  public static bool CompareBool (bool a, bool b, out int result)
  {
    if (a == b)
    {
      result = 0;
    }
    else
    {
      // true orders before false: CompareBool(true, false) gives -1 and CompareBool(false, true)
      // gives 1.
      result = a ? -1 : 1;
    }

    return result != 0;
  }

  public static T[] ConcatAll<T>(params T[][] arrays)
  {
      // The lengths are summed first so the result is allocated once, then each array is copied at
      // the running offset; arrays of lengths 2 and 3 fill slots 0 to 1 and 2 to 4.
      T[] result = new T[arrays.Sum(a => a.Length)];
      int destinationIndex = 0;
      foreach (T[] array in arrays)
      {
          Array.Copy(array, 0, result, destinationIndex, array.Length);
          destinationIndex += array.Length;
      }
      return result;
  }
}
