/*
 * Rewrites a list of layout items by replacing each push operation directly followed by a raw
 * bytes item and an end item with one fused operation. MergeTriples scans the list from left to
 * right and hands each such triple to TryFuse. If TryFuse returns null, the items stay as they
 * are. Every other item is copied across in its original order.
 */
using System.Collections.Generic;
using System.Linq;

public class OperationMerger
{
    List<LayoutItem> items;

    public OperationMerger(IEnumerable<LayoutItem> source)
    {
        items = new List<LayoutItem>(source);
    }

    public LayoutItem[] MergeTriples()
    {
        var result = new List<LayoutItem>();

        for (int index = 0; index < items.Count; index++)
        {
            // Only an index with at least two items after it can start a triple; with 5 items, for
            // example, indexes 0 to 2 qualify.
            if (index <= items.Count - 3)
            {
                var block0 = items[index] as LayoutItem.PushOperation;
                if (block0 != null)
                {
                    var block1 = items[index + 1] as LayoutItem.RawBytesItem;
                    if (block1 != null)
                    {
                        var block2 = items[index + 2] as LayoutItem.EndItem;
                        if (block2 != null)
                        {
                            var fused = TryFuse(block0, block1, block2);
                            if (fused != null)
                            {
                                result.Add(fused);
                                // Skips the two absorbed items, and the loop increment then moves
                                // past the whole triple.
                                index += 2;
                                continue;
                            }
                        }
                    }
                }
            }

            result.Add(items[index]);
        }

        return result.ToArray();
    }

    private LayoutItem.FusedOperation TryFuse(LayoutItem.PushOperation push, LayoutItem.RawBytesItem rawBytes, LayoutItem.EndItem end)
    {
        // Fusing needs push.b.b to be 0 and push.b.a to equal push.d. For example, b.a 16, b.b 0
        // and d 16 pass this check.
        if (push.b.b != 0 || push.b.a != (long)push.d)
            return null;

        if (push.d != rawBytes.a)
            return null;

        // The end item is checked only for its type, and none of its fields reach the result.
        return new LayoutItem.FusedOperation(push.c, push.a, push.f, push.d, push.e);
    }
}
