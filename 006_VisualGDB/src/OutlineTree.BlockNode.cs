public partial class OutlineTree
{
	/// <summary>
	/// An outline node for a block the statement parser found (a function body, a namespace, an
	/// if/else block, an extern "C" block...): it spans the block from its start to its end and
	/// is described by the text the parser gives the block.
	/// </summary>
	public class BlockNode : OutlineNode
	{
		public readonly Statement Block;

		public BlockNode(Statement block)
		{
			Block = block;
		}

		public override TextRange Range => new TextRange(Block.u.Coordinates, Block.p.Coordinates);

		/// <summary>The block as the parser prints it; the options do not change it.</summary>
		public override string Describe(DescribeOptions options) => Block.ToString();

		/// <summary>The block's one-line summary.</summary>
		public override string Label => Block.ToString();
	}
}
