/*
 * Adds bulk insert and remove to ObservableCollection. Each call changes the inner Items list
 * directly, then raises one collection-changed event rather than one per item.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public class ObservableRangeCollection<T> : System.Collections.ObjectModel.ObservableCollection<T>
{
    public void InsertRange(int index, IEnumerable<T> collection)
    {
        if (collection == null) throw new ArgumentNullException("collection");
        // Copying to an array enumerates a lazy sequence only once, so the event lists exactly the
        // items inserted. For example, index 2 with [a, b] puts a at 2 and b at 3.
        var items = collection.ToArray();
        var position = index;
        foreach (var item in items)
            Items.Insert(position++, item);

        OnCollectionChanged(new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Add, items.ToList(), index));
    }

    public void RemoveRange(int index, int count)
    {
        var items = Items.Skip(index).Take(count).ToArray();
        // Always removes at index, because later items shift down after each removal: index 1,
        // count 2 on [a, b, c, d] removes b, then c.
        for (int i = 0; i < count; i++) Items.RemoveAt(index);

        // One Remove notice for the whole range, starting at index, with the removed items.
        OnCollectionChanged(new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Remove, items.ToList(), index));
    }
}
