public partial class OutlineTree
{
	/// <summary>
	/// An outline node for a block the statement parser found (a function body, a namespace, an
	/// if/else block, an extern "C" block...): it spans the block from its start to its end and
	/// is described the way the block renders itself.
	/// </summary>
	public class BlockNode : OutlineNode
	{
		public readonly Statement Block;

		public BlockNode(Statement block)
		{
			Block = block;
		}

		public override TextRange Range => new TextRange(Block.u.Coordinates, Block.p.Coordinates);

		public override string Describe(DescribeOptions options)
		{
			return (Block as StatementBase)?.Render(options) ?? Block.ToString();
		}

		/// <summary>The block's one-line summary, e.g. "if (a b) { ... }".</summary>
		public override string Label => (Block as StatementBase)?.Summary ?? Block.ToString();
	}
}
