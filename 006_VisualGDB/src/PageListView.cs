/*
 * Owner-draws a vertically scrolling list of rows and moves the selection with the mouse and the
 * Up/Down keys. Painting, hit testing and the scroll extent all use the same RowHeight, so they
 * line up. Setting the image list or changing the rows recomputes the extent. A selection change
 * made by the user always goes through the SelectedIndex setter, where SelectedPageChanged can
 * veto it before SelectedIndexChanged fires. Inserting and removing rows shift the stored index
 * directly and never ask for a veto.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// The list of pages on the left of a settings dialog: one row per page with its icon and title,
/// the selected row highlighted. Before a selection changes, SelectedPageChanged may cancel it;
/// PaintItem may append text to a row's title (e.g. the number of search matches).
/// </summary>
public class PageListView : ScrollableControl
{
	/// <summary>
	/// The handler also receives the target row's image index. It is raised only for a move to a
	/// real row, never for clearing the selection to -1.
	/// </summary>
	public delegate void SelectedPageChangedHandler(object sender, int index, int imageIndex, ref bool cancel);

	/// <summary>Gives the text shown after a row's title; it starts out empty.</summary>
	public delegate void PageLabelProvider(int index, ref string text);

	/// <summary>
	/// One row: its title and its index into the image list. An index outside the list draws no
	/// icon.
	/// </summary>
	struct Item
	{
		public string Text;
		public int ImageIndex;
	}

	readonly List<Item> _Items = new List<Item>();
	/// <summary>
	/// -1 means no row is selected.
	/// </summary>
	int _SelectedIndex = -1;
	ImageList _ImageList;
	/// <summary>
	/// Gap in pixels left of the icon, between the icon and the text, and above and below each row.
	/// </summary>
	const int Padding2 = 4;

	public event SelectedPageChangedHandler SelectedPageChanged;
	public event EventHandler SelectedIndexChanged;
	public event PageLabelProvider PaintItem;

	public PageListView()
	{
		SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.Selectable, true);
	}

	public ImageList ImageList
	{
		get { return _ImageList; }
		set
		{
			_ImageList = value;
			UpdateScrollSize();
			Invalidate();
		}
	}

	public int Count => _Items.Count;

	/// <summary>
	/// Height of the taller of the font and the icon, plus 4 pixels above and below. For example, a
	/// 13-pixel font with 16-pixel icons gives 16 + 8 = 24.
	/// </summary>
	int RowHeight => Math.Max(Font.Height, _ImageList?.ImageSize.Height ?? 0) + 2 * Padding2;

	/// <summary>
	/// The selected row, -1 for none. Setting it asks SelectedPageChanged first; a cancelled
	/// change keeps the old selection.
	/// </summary>
	public int SelectedIndex
	{
		get { return _SelectedIndex; }
		set
		{
			// Any out-of-range value, such as 5 in a three-row list, is treated as clearing the
			// selection.
			if (value < -1 || value >= _Items.Count)
				value = -1;
			if (value == _SelectedIndex)
				return;

			bool cancel = false;
			// Clearing to -1 is never vetoed; only a move to a real row asks the handlers.
			if (value != -1)
				SelectedPageChanged?.Invoke(this, value, _Items[value].ImageIndex, ref cancel);
			if (cancel)
				return;

			_SelectedIndex = value;
			Invalidate();
			SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
		}
	}

	public void AddListItem(string text, int imageIndex)
	{
		InsertListItem(_Items.Count, text, imageIndex);
	}

	public void InsertListItem(int index, string text, int imageIndex)
	{
		// Inserting at or before the selected row shifts the index so the same row stays selected,
		// and no event is raised. For example, with row 2 selected, inserting at 1 makes it 3.
		_Items.Insert(index, new Item { Text = text, ImageIndex = imageIndex });
		if (_SelectedIndex >= index)
			_SelectedIndex++;
		UpdateScrollSize();
		Invalidate();
	}

	public void RemoveListItem(int index)
	{
		_Items.RemoveAt(index);
		// Removing the selected row clears the selection and reports it without asking
		// SelectedPageChanged. Removing an earlier row shifts the index down by one.
		if (_SelectedIndex == index)
		{
			_SelectedIndex = -1;
			SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
		}
		else if (_SelectedIndex > index)
			_SelectedIndex--;
		UpdateScrollSize();
		Invalidate();
	}

	public void ClearItems()
	{
		// Drops the selection silently, raising neither SelectedIndexChanged nor
		// SelectedPageChanged, unlike RemoveListItem.
		_Items.Clear();
		_SelectedIndex = -1;
		UpdateScrollSize();
		Invalidate();
	}

	void UpdateScrollSize()
	{
		// Only the height is set; the minimum width is kept, so the content grows vertically.
		AutoScrollMinSize = new Size(AutoScrollMinSize.Width, _Items.Count * RowHeight);
	}

	int IndexAt(Point point)
	{
		// AutoScrollPosition.Y is zero or negative, so subtracting it turns a client point into a
		// content offset. For example, scrolled by 48 with 24-pixel rows, a click at y=10 gives
		// (10+48)/24 = row 2.
		int index = (point.Y - AutoScrollPosition.Y) / RowHeight;
		return index >= 0 && index < _Items.Count ? index : -1;
	}

	protected override void OnMouseDown(MouseEventArgs e)
	{
		base.OnMouseDown(e);
		// Taking focus lets the following arrow keys reach OnKeyDown.
		Focus();
		int index = IndexAt(e.Location);
		if (index != -1)
			SelectedIndex = index;
	}

	/// <summary>
	/// Reports Up and Down as input keys so they reach OnKeyDown rather than being used for dialog
	/// navigation.
	/// </summary>
	protected override bool IsInputKey(Keys keyData) => keyData == Keys.Up || keyData == Keys.Down || base.IsInputKey(keyData);

	protected override void OnKeyDown(KeyEventArgs e)
	{
		base.OnKeyDown(e);
		// Movement stops at the first and last rows. With no selection (-1), Up does nothing and
		// Down selects row 0.
		if (e.KeyCode == Keys.Up && _SelectedIndex > 0)
			SelectedIndex = _SelectedIndex - 1;
		else if (e.KeyCode == Keys.Down && _SelectedIndex < _Items.Count - 1)
			SelectedIndex = _SelectedIndex + 1;
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		base.OnPaint(e);
		int rowHeight = RowHeight;
		for (int i = 0; i < _Items.Count; i++)
		{
			// Rows are placed from the scrolled origin, and any row outside the repaint area is
			// skipped.
			Rectangle row = new Rectangle(0, AutoScrollPosition.Y + i * rowHeight, ClientSize.Width, rowHeight);
			if (!row.IntersectsWith(e.ClipRectangle))
				continue;

			bool selected = i == _SelectedIndex;
			if (selected)
				e.Graphics.FillRectangle(SystemBrushes.Highlight, row);

			int x = Padding2;
			// The icon is drawn only for a valid image index and is centred vertically. Without an
			// icon, the text starts at the left padding.
			if (_ImageList != null && _Items[i].ImageIndex >= 0 && _Items[i].ImageIndex < _ImageList.Images.Count)
			{
				_ImageList.Draw(e.Graphics, x, row.Y + (rowHeight - _ImageList.ImageSize.Height) / 2, _Items[i].ImageIndex);
				x += _ImageList.ImageSize.Width + Padding2;
			}

			// PaintItem is asked again on every paint, so the appended text is never stored and
			// can differ between repaints.
			string suffix = "";
			PaintItem?.Invoke(i, ref suffix);
			TextRenderer.DrawText(e.Graphics, _Items[i].Text + suffix, Font, new Rectangle(x, row.Y, row.Width - x, rowHeight),
				selected ? SystemColors.HighlightText : ForeColor, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
		}
	}
}
