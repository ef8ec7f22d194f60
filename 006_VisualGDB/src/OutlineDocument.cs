using System.Collections.Generic;
using ZalmeZa;

/// <summary>
/// The outline that the code parser reports for one source file: its top-level items (functions,
/// classes, namespaces...), each with its extent in the file, its nested items and the scope it
/// declares. OutlineTree merges it with the statement blocks, includes and defines of the file.
/// </summary>
public class OutlineDocument
{
	/// <summary>The top-level items, ordered by position.</summary>
	public OutlineNode[] e;

	public OutlineDocument(OutlineNode[] nodes)
	{
		e = nodes ?? new OutlineNode[0];
	}

	/// <summary>
	/// One item of the outline.
	/// </summary>
	public class OutlineNode
	{
		/// <summary>Where the item stands in the file.</summary>
		public Extent q;

		/// <summary>The nested items, ordered by position.</summary>
		public List<OutlineNode> g = new List<OutlineNode>();

		/// <summary>The scope the item declares (e.g. the class or namespace name); null for none.</summary>
		public ScopeName r;

		public OutlineNode(SourceCoordinates start, SourceCoordinates end, ScopeName scope)
		{
			q = new Extent(start, end);
			r = scope;
		}

		public override string ToString() => (r?.ToString() ?? "(item)") + " " + q.m.DisplayText;
	}

	/// <summary>
	/// The extent of an outline item: its first point (n), the point after its end (a) and the
	/// range between them (m).
	/// </summary>
	public struct Extent
	{
		public readonly SourceCoordinates n;
		public readonly SourceCoordinates a;

		public Extent(SourceCoordinates start, SourceCoordinates end)
		{
			n = start;
			a = end;
		}

		public TextRange m => new TextRange(n, a);
	}
}
