using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// A grid whose colors follow the IDE theme: setting CellDrawStyle recolors the cells, headers
/// and grid lines.
/// </summary>
public class GridBase : DataGridView
{
	GridColors _CellDrawStyle;

	/// <summary>
	/// Theme colors of a grid.
	/// </summary>
	public class GridColors
	{
		public Color BackColor;
		public Color TextColor;
		public Color GridColor;
		public Color SelectedBackColor;
		public Color SelectedTextColor;
	}

	/// <summary>
	/// The images of the rows when no column brings its own list.
	/// </summary>
	public ImageList DefaultImageList { get; set; }

	public GridColors CellDrawStyle
	{
		get => _CellDrawStyle;
		set
		{
			_CellDrawStyle = value;
			if (value == null)
				return;
			EnableHeadersVisualStyles = false;
			BackgroundColor = value.BackColor;
			GridColor = value.GridColor;
			foreach (var style in new[] { DefaultCellStyle, RowsDefaultCellStyle, ColumnHeadersDefaultCellStyle, RowHeadersDefaultCellStyle })
			{
				style.BackColor = value.BackColor;
				style.ForeColor = value.TextColor;
				style.SelectionBackColor = value.SelectedBackColor;
				style.SelectionForeColor = value.SelectedTextColor;
			}
			Invalidate();
		}
	}
}
