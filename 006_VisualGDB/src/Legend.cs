using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

/// <summary>
/// The legend of a graph view: one row per series, a colour swatch and the series label. Clicking
/// a row selects its series, pointing at one reports it as hovered. In embedded mode it sizes
/// itself to its rows and sits on top of the graph.
/// </summary>
public class Legend : Panel
{
	public delegate void LegendItemHandler(IColorScheme item);
	public delegate void LegendToggleHandler(IColorScheme item, bool value);

	const int RowPadding = 2, SwatchWidth = 16, Pad = 4;

	/// <summary>The graph whose series are listed; null shows an empty legend.</summary>
	internal GraphViewBase chartHolder;

	readonly List<IColorScheme> _Items = new List<IColorScheme>();
	IColorScheme _Selected, _Hovered;

	/// <summary>Raised with the clicked series, or null when the click was not on a row.</summary>
	public event LegendItemHandler LegendItemClicked;
	/// <summary>Raised with true when the pointer enters a row and with false when it leaves it.</summary>
	public event LegendToggleHandler LegendItemMouseHover;

	/// <summary>Sized to the rows, for a legend drawn inside the graph.</summary>
	public bool IsInEmbeddedMode { get; set; }

	public IColorScheme SelectedLineItem => _Selected;

	public Legend()
	{
		DoubleBuffered = true;
		BackColor = SystemColors.Window;
	}

	int RowHeight => Font.Height + 2 * RowPadding;

	/// <summary>Reads the series of the graph again and repaints.</summary>
	public void UpdateView()
	{
		_Items.Clear();
		if (chartHolder != null)
			_Items.AddRange(chartHolder.Series.Cast<IColorScheme>());
		if (_Selected != null && !_Items.Contains(_Selected))
			_Selected = null;
		if (_Hovered != null && !_Items.Contains(_Hovered))
			_Hovered = null;

		if (IsInEmbeddedMode)
		{
			int width = 0;
			using (Graphics g = CreateGraphics())
				foreach (var item in _Items)
					width = Math.Max(width, (int)Math.Ceiling(g.MeasureString(item.ThemeName ?? "", Font).Width));
			ClientSize = new Size(Pad * 3 + SwatchWidth + width, Math.Max(1, _Items.Count) * RowHeight + 2 * Pad - 2 * RowPadding);
		}
		Invalidate();
	}

	IColorScheme ItemAt(Point location)
	{
		int index = (location.Y - Pad + RowPadding) / RowHeight;
		if (location.Y < Pad - RowPadding || index < 0 || index >= _Items.Count)
			return null;
		return _Items[index];
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		base.OnPaint(e);
		int y = Pad - RowPadding;
		foreach (var item in _Items)
		{
			Rectangle row = new Rectangle(0, y, ClientSize.Width, RowHeight);
			if (item == _Selected)
				e.Graphics.FillRectangle(SystemBrushes.Highlight, row);
			using (var brush = new SolidBrush(item.AccentColor))
				e.Graphics.FillRectangle(brush, Pad, y + RowHeight / 2 - 2, SwatchWidth, 4);
			TextRenderer.DrawText(e.Graphics, item.ThemeName ?? "", Font, new Point(Pad * 2 + SwatchWidth, y + RowPadding), item == _Selected ? SystemColors.HighlightText : ForeColor);
			y += RowHeight;
		}
	}

	protected override void OnMouseClick(MouseEventArgs e)
	{
		base.OnMouseClick(e);
		if (e.Button != MouseButtons.Left)
			return;
		_Selected = ItemAt(e.Location);
		Invalidate();
		LegendItemClicked?.Invoke(_Selected);
	}

	protected override void OnMouseMove(MouseEventArgs e)
	{
		base.OnMouseMove(e);
		SetHovered(ItemAt(e.Location));
	}

	protected override void OnMouseLeave(EventArgs e)
	{
		base.OnMouseLeave(e);
		SetHovered(null);
	}

	void SetHovered(IColorScheme item)
	{
		if (item == _Hovered)
			return;
		if (_Hovered != null)
			LegendItemMouseHover?.Invoke(_Hovered, false);
		_Hovered = item;
		if (_Hovered != null)
			LegendItemMouseHover?.Invoke(_Hovered, true);
	}
}
