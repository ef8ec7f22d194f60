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
	public OutlineNode[] Nodes;

	public OutlineDocument(OutlineNode[] nodes)
	{
		Nodes = nodes ?? new OutlineNode[0];
	}

	/// <summary>
	/// One item of the outline.
	/// </summary>
	public class OutlineNode
	{
		/// <summary>Where the item stands in the file.</summary>
		public Extent Location;

		/// <summary>The nested items, ordered by position.</summary>
		public List<OutlineNode> Children = new List<OutlineNode>();

		/// <summary>The scope the item declares (e.g. the class or namespace name); null for none.</summary>
		public ScopeName Scope;

		public OutlineNode(SourceCoordinates start, SourceCoordinates end, ScopeName scope)
		{
			Location = new Extent(start, end);
			Scope = scope;
		}

		public override string ToString() => (Scope?.ToString() ?? "(item)") + " " + Location.Range.DisplayText;
	}

	/// <summary>
	/// The extent of an outline item: its first point (Start), the point after its end (End) and the
	/// range between them (Range).
	/// </summary>
	public struct Extent
	{
		public readonly SourceCoordinates Start;
		public readonly SourceCoordinates End;

		public Extent(SourceCoordinates start, SourceCoordinates end)
		{
			Start = start;
			End = end;
		}

		public TextRange Range => new TextRange(Start, End);
	}
}
