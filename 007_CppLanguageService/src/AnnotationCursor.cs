/*
 * Keeps annotation records sorted by location and answers range queries by walking a remembered
 * position in a linked list, so queries over nearby spans move it only a few steps.
 */
using System.Collections.Generic;
using VisualGDB.Backend.Annotations.Public;

internal class AnnotationCursor
{
    private LinkedListNode<CodeAnnotationRecord> current;
    private LinkedList<CodeAnnotationRecord> records = new LinkedList<CodeAnnotationRecord>();

    public AnnotationCursor(List<CodeAnnotationRecord> sourceRecords)
    {
        // Sorts the caller's list in place. The walks below depend on ascending order.
        sourceRecords.Sort((x, y) => x.Location.CompareTo(y.Location));
        foreach (CodeAnnotationRecord record in sourceRecords)
            records.AddLast(record);
    }

    public List<CodeAnnotationRecord> GetRecordsInRange(SourceSpan span)
    {
        List<CodeAnnotationRecord> result = new List<CodeAnnotationRecord>();
        if (records.Count == 0)
            return result;

        if (current == null)
            current = records.First;

        // Back up to the last record before span.Start, then step forward to the first record at
        // or after it. With records at 10, 20, 30 and a span of [15, 31), current lands on 20, and
        // 20 and 30 are returned, since End is exclusive.
        while (current.Value.Location >= span.Start && current.Previous != null)
            current = current.Previous;

        while (current.Value.Location < span.Start && current.Next != null)
            current = current.Next;

        if (current.Value.Location >= span.Start)
        {
            while (current.Value.Location < span.End)
            {
                result.Add(current.Value);
                if (current.Next == null)
                    break;
                current = current.Next;
            }
        }

        return result;
    }
}
