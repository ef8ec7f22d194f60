using System.ComponentModel;
using System.Windows.Forms;

/// <summary>
/// The tree column of a FunctionGrid: its cells draw each node indented by its level, with the
/// expand glyph, the node image and the connector lines.
/// </summary>
public class TreeColumn : DataGridViewColumn
{
	public TreeColumn()
		: base(new TreeDataGridViewCell())
	{
	}

	/// <summary>
	/// The images of the nodes, indexed by GridNode.ImageIndex.
	/// </summary>
	[DefaultValue(null)]
	public ImageList ImageList { get; set; }

	/// <summary>
	/// The image of nodes whose ImageIndex is -1.
	/// </summary>
	[DefaultValue(-1)]
	public int DefaultNodeImageIndex { get; set; } = -1;

	/// <summary>
	/// Draws the dotted connector lines between nodes.
	/// </summary>
	[DefaultValue(true)]
	public bool ShowLines { get; set; } = true;

	/// <summary>
	/// Draws the expand/collapse glyph of nodes with children.
	/// </summary>
	[DefaultValue(true)]
	public bool ShowPlusMinus { get; set; } = true;

	/// <summary>
	/// Draws the glyphs and lines of the root nodes too.
	/// </summary>
	[DefaultValue(true)]
	public bool ShowRootLines { get; set; } = true;

	public override object Clone()
	{
		var c = (TreeColumn)base.Clone();
		c.ImageList = ImageList;
		c.DefaultNodeImageIndex = DefaultNodeImageIndex;
		c.ShowLines = ShowLines;
		c.ShowPlusMinus = ShowPlusMinus;
		c.ShowRootLines = ShowRootLines;
		return c;
	}
}
