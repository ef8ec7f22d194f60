using ZalmeZa;

public partial class OutlineTree
{
	/// <summary>
	/// An outline node for an item of the code outline (a function, a class, a namespace...): Item is
	/// the item; the node's children are its nested items, merged with the blocks inside it.
	/// </summary>
	public class OutlineItemNode : OutlineNode
	{
		public readonly OutlineDocument.OutlineNode Item;

		public OutlineItemNode(OutlineDocument.OutlineNode item)
		{
			Item = item;
		}

		public override TextRange Range => Item.Location.Range;

		/// <summary>
		/// The scope by which the item's name is qualified beyond the given enclosing scope (for
		/// "ns::A::Run" defined at file level, "ns::A"); null when the item stands in that scope
		/// directly.
		/// </summary>
		public ScopeName GetQualifyingScope(ScopeName enclosingScope)
		{
			return Item.Scope?.RelativeTo(enclosingScope)?.Parent;
		}

		public override string Describe(DescribeOptions options)
		{
			if (options.Detailed)
				return Item.ToString();
			return Item.Scope?.ToString() ?? "(item)";
		}

		public override string Label => Item.Scope?.Name ?? "(item)";
	}

	/// <summary>
	/// Groups a run of sibling item nodes that are all qualified by the same scope (Scope): the run
	/// nodes[first..last] become its children.
	/// </summary>
	public class GroupNode2 : OutlineNode
	{
		public readonly ScopeName Scope;

		public GroupNode2(ScopeName scope, System.Collections.Generic.List<OutlineNode> nodes, int first, int last)
		{
			Scope = scope;
			for (int i = first; i <= last; i++)
				Children.Add(nodes[i]);
		}

		public override TextRange Range
		{
			get
			{
				if (Children.Count == 0)
					return TextRange.Empty;
				return new TextRange(Children[0].Range.Start, Children[Children.Count - 1].Range.End);
			}
		}

		public override string Describe(DescribeOptions options) => Scope?.ToString() ?? "";

		public override string Label => Scope?.ToString() ?? "";
	}

	/// <summary>An outline node for a #define of the file.</summary>
	public class RangeNode : OutlineNode
	{
		public readonly Outliner.DefineDirective Define;

		public RangeNode(Outliner.DefineDirective define)
		{
			Define = define;
		}

		public override TextRange Range => Define.Location;

		public override string Describe(DescribeOptions options) => Define.ToString();

		public override string Label => Define.ToString();
	}
}
