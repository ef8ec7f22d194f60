/*
 * Sorts annotation records by location once, then answers per-line queries by moving one cursor
 * kept between calls over the sorted linked list, so each call starts from where the last one
 * stopped instead of from the start.
 */
using System;
using System.Collections.Generic;
using VisualGDB.Backend.Annotations.Public;

/// <summary>
/// Finds annotations that need to be attached to specified lines of code
/// </summary>
class AnnotationCursor
{
	/// <summary>
	/// Cursor kept between calls; it can start anywhere, because GetInRange first walks back and
	/// then forward to find the line start.
	/// </summary>
	LinkedListNode<CodeAnnotationRecord> _lastNode;
	LinkedList<CodeAnnotationRecord> _sortedAnnotatations = new LinkedList<CodeAnnotationRecord>();

	public AnnotationCursor(List<CodeAnnotationRecord> annotations)
	{
		annotations.Sort((a, b) => a.Location.CompareTo(b.Location)); //Make sure all the annotations are sorted

		foreach (var a in annotations)
			_sortedAnnotatations.AddLast(a);
	}

	public List<CodeAnnotationRecord> GetInRange(SourceRange line)
	{
		var result = new List<CodeAnnotationRecord>();
		if (_sortedAnnotatations.Count == 0)
			return result;

		if (_lastNode == null)
			_lastNode = _sortedAnnotatations.First;
		// Steps back while the node is at or after the line start, and stops at the first node.
		while (_lastNode.Value.Location >= line.LineStartOffset)
		{
			if (_lastNode.Previous == null)
				break;
			_lastNode = _lastNode.Previous;
		}
		// Then steps forward to the first node at or after the line start, or to the last node if
		// every node is earlier.
		while(_lastNode.Value.Location < line.LineStartOffset && _lastNode.Next != null)
		{
			_lastNode = _lastNode.Next;
		}

		// For example, with locations 5, 12 and 30 and a line spanning 10 to 20, the cursor
		// settles on 12, which is added, and 30 ends the loop.
		if (_lastNode.Value.Location >= line.LineStartOffset)
			while (_lastNode.Value.Location < line.LineEndOffset)
			{
				result.Add(_lastNode.Value);
				if (_lastNode.Next == null)
					break;
				_lastNode = _lastNode.Next;
			}
		return result;
	}
}
