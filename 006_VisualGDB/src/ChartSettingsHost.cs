using System;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

/// <summary>
/// The plot area of a chart control: where the graph is drawn inside the control (graphArea),
/// which part of the data is visible (viewBounds), the conversions between data values and
/// pixels (with optionally logarithmic axes), the frame with the axis labels, and zooming by
/// dragging a rectangle with the left button (a double click shows all the data again). Derived
/// charts report their data through GetDataRange and draw their series over the frame.
/// </summary>
public class ChartSettingsHost : UserControl
{
	const int LeftMargin = 60, RightMargin = 12, TopMargin = 10, BottomMargin = 24;
	const int TickCount = 5;

	/// <summary>The rectangle of the control the graph is drawn in.</summary>
	protected internal Rectangle graphArea;

	/// <summary>The visible part of the data, in axis values (after the logarithmic transform).</summary>
	protected internal Bounds2 viewBounds = new Bounds2(0, 1, 0, 1);

	/// <summary>
	/// Set by the derived chart when its series scale their own Y axes: zooming then picks the X
	/// range only and the Y range is fitted to the data inside it.
	/// </summary>
	protected bool visualKernel_rubberZoom2;

	bool _Zoomed;
	Point? _DragStart;
	Rectangle _DragRect;
	bool _LogScaleX, _LogScaleY;

	public ChartSettingsHost()
	{
		DoubleBuffered = true;
		ResizeRedraw = true;
		BackColor = Color.White;
	}

	[Category("Axes"), DefaultValue(false)]
	public bool LogScaleX
	{
		get => _LogScaleX;
		set { _LogScaleX = value; ResetZoom(); }
	}

	[Category("Axes"), DefaultValue(false)]
	public bool LogScaleY
	{
		get => _LogScaleY;
		set { _LogScaleY = value; ResetZoom(); }
	}

	#region Data range
	/// <summary>
	/// The range of the data: <paramref name="range0"/> in data values, <paramref name="range1"/>
	/// in axis values. A chart without data gives 0..1 on both axes.
	/// </summary>
	protected virtual void GetDataRange(out Bounds2 range0, out Bounds2 range1)
	{
		range0 = new Bounds2(0, 1, 0, 1);
		range1 = new Bounds2(0, 1, 0, 1);
	}

	/// <summary>Fits the Y range of <paramref name="range"/> to the data inside its X range; the base keeps it.</summary>
	protected virtual void ExpandDataRange(ref Bounds2 range)
	{
	}

	static Bounds2 Pad(Bounds2 range)
	{
		if (!range.IsDefined || range.MinX > range.MaxX || range.MinY > range.MaxY)
			return new Bounds2(0, 1, 0, 1);
		// A flat range gets some height so that it is drawn in the middle of the area.
		if (range.Width <= 0)
		{
			range.MinX -= 0.5;
			range.MaxX += 0.5;
		}
		if (range.Height <= 0)
		{
			range.MinY -= 0.5;
			range.MaxY += 0.5;
		}
		double pad = range.Height * 0.05;
		range.MinY -= pad;
		range.MaxY += pad;
		return range;
	}

	/// <summary>
	/// Places the graph in the control and, unless zoomed in, shows all of the data. Derived
	/// charts lay out their series after calling this.
	/// </summary>
	public virtual void LayoutSeries()
	{
		graphArea = new Rectangle(LeftMargin, TopMargin,
			Math.Max(1, ClientSize.Width - LeftMargin - RightMargin),
			Math.Max(1, ClientSize.Height - TopMargin - BottomMargin));

		if (!_Zoomed)
		{
			GetDataRange(out _, out Bounds2 range);
			viewBounds = Pad(range);
		}
		else if (visualKernel_rubberZoom2)
		{
			var range = viewBounds;
			ExpandDataRange(ref range);
			if (range.IsDefined && range.MinY <= range.MaxY)
			{
				range = Pad(range);
				viewBounds.MinY = range.MinY;
				viewBounds.MaxY = range.MaxY;
			}
		}
	}

	public void ResetZoom()
	{
		_Zoomed = false;
		LayoutSeries();
		Invalidate();
	}
	#endregion

	#region Conversions
	/// <summary>Turns a Y data value into its axis value (its logarithm on a logarithmic axis).</summary>
	protected void HorzRealValue2Volatile(ref double value)
	{
		if (_LogScaleY)
			value = value > 0 ? Math.Log10(value) : double.NaN;
	}

	/// <summary>Turns an X data value into its axis value (its logarithm on a logarithmic axis).</summary>
	protected void VertRealValue2Volatile(ref double value)
	{
		if (_LogScaleX)
			value = value > 0 ? Math.Log10(value) : double.NaN;
	}

	static int ToPixel(double value)
	{
		if (double.IsNaN(value))
			return 0;
		return (int)Math.Round(Math.Max(-1e6, Math.Min(1e6, value)));
	}

	/// <summary>The pixel column of an X value; with <paramref name="clip"/> it stays within a few pixels of the graph.</summary>
	public int HorzReal2Virt(double x, bool clip)
	{
		VertRealValue2Volatile(ref x);
		double width = viewBounds.Width == 0 ? 1 : viewBounds.Width;
		double px = graphArea.Left + (x - viewBounds.MinX) / width * graphArea.Width;
		if (clip)
			px = Math.Max(graphArea.Left - 2, Math.Min(graphArea.Right + 2, px));
		return ToPixel(px);
	}

	public int VertReal2Virt(double y, bool clip) => VertReal2Virt(y, clip, viewBounds, graphArea);

	/// <summary>
	/// The pixel row of a Y value on an axis of its own: <paramref name="range"/> gives its Y
	/// range and <paramref name="plotArea"/> the band it is drawn in; an undefined range or an
	/// empty band means the graph's own.
	/// </summary>
	public int VertReal2Virt(double y, bool clip, Bounds2 range, Rectangle plotArea)
	{
		if (!range.IsDefined || range.MinY > range.MaxY)
			range = viewBounds;
		if (plotArea.Width <= 0 || plotArea.Height <= 0)
			plotArea = graphArea;
		HorzRealValue2Volatile(ref y);
		double height = range.Height == 0 ? 1 : range.Height;
		double py = plotArea.Bottom - (y - range.MinY) / height * plotArea.Height;
		if (clip)
			py = Math.Max(plotArea.Top - 2, Math.Min(plotArea.Bottom + 2, py));
		return ToPixel(py);
	}

	/// <summary>The X data value at a pixel column.</summary>
	public double HorzVirt2Real(int px, bool clip)
	{
		if (clip)
			px = Math.Max(graphArea.Left, Math.Min(graphArea.Right, px));
		double value = viewBounds.MinX + (px - graphArea.Left) * viewBounds.Width / Math.Max(1, graphArea.Width);
		return _LogScaleX ? Math.Pow(10, value) : value;
	}

	/// <summary>How much of the X axis a number of pixels covers (in axis values).</summary>
	public double HorzVirtDistance2Real(int pixels) => pixels * viewBounds.Width / Math.Max(1, graphArea.Width);

	public double VertVirtDistance2Real(int pixels) => pixels * viewBounds.Height / Math.Max(1, graphArea.Height);

	/// <summary>How many pixels an X distance (in axis values) covers.</summary>
	public int HorzRealDistance2Virt(double distance) => ToPixel(distance / (viewBounds.Width == 0 ? 1 : viewBounds.Width) * graphArea.Width);

	public int VertRealDistance2Virt(double distance) => ToPixel(distance / (viewBounds.Height == 0 ? 1 : viewBounds.Height) * graphArea.Height);

	/// <summary>The pixels of a series of points drawn on its own Y axis (see VertReal2Virt).</summary>
	public PlotPoint[] Real2Virt(SamplePoint[] points, bool clip, Bounds2 range, Rectangle plotArea)
	{
		if (points == null)
			return new PlotPoint[0];
		var result = new PlotPoint[points.Length];
		for (int i = 0; i < points.Length; i++)
			result[i] = new PlotPoint(HorzReal2Virt(points[i].X, clip), VertReal2Virt(points[i].Y, clip, range, plotArea));
		return result;
	}
	#endregion

	#region Drawing and zooming
	protected override void OnResize(EventArgs e)
	{
		base.OnResize(e);
		LayoutSeries();
		Invalidate();
	}

	static string FormatAxisValue(double value, bool log)
	{
		if (log)
			value = Math.Pow(10, value);
		return value.ToString("G4", CultureInfo.CurrentCulture);
	}

	/// <summary>Draws the frame of the graph with the grid and the values of the axes.</summary>
	protected override void OnPaint(PaintEventArgs e)
	{
		base.OnPaint(e);
		var g = e.Graphics;
		using (var gridPen = new Pen(Color.FromArgb(230, 230, 230)))
		using (var framePen = new Pen(ForeColor))
		using (var textBrush = new SolidBrush(ForeColor))
		{
			for (int i = 0; i <= TickCount; i++)
			{
				int x = graphArea.Left + graphArea.Width * i / TickCount;
				int y = graphArea.Bottom - graphArea.Height * i / TickCount;
				g.DrawLine(gridPen, x, graphArea.Top, x, graphArea.Bottom);
				g.DrawLine(gridPen, graphArea.Left, y, graphArea.Right, y);

				string xText = FormatAxisValue(viewBounds.MinX + viewBounds.Width * i / TickCount, _LogScaleX);
				var xSize = g.MeasureString(xText, Font);
				g.DrawString(xText, Font, textBrush, x - xSize.Width / 2, graphArea.Bottom + 4);

				string yText = FormatAxisValue(viewBounds.MinY + viewBounds.Height * i / TickCount, _LogScaleY);
				var ySize = g.MeasureString(yText, Font);
				g.DrawString(yText, Font, textBrush, graphArea.Left - ySize.Width - 4, y - ySize.Height / 2);
			}
			g.DrawRectangle(framePen, graphArea);
		}

		if (_DragStart.HasValue && _DragRect.Width > 0 && _DragRect.Height > 0)
		{
			using (var brush = new SolidBrush(Color.FromArgb(40, SystemColors.Highlight)))
				g.FillRectangle(brush, _DragRect);
			using (var pen = new Pen(SystemColors.Highlight))
				g.DrawRectangle(pen, _DragRect);
		}
	}

	protected override void OnMouseDown(MouseEventArgs e)
	{
		base.OnMouseDown(e);
		if (e.Button == MouseButtons.Left && graphArea.Contains(e.Location))
		{
			_DragStart = e.Location;
			_DragRect = Rectangle.Empty;
		}
	}

	protected override void OnMouseMove(MouseEventArgs e)
	{
		base.OnMouseMove(e);
		if (!_DragStart.HasValue)
			return;
		var p0 = _DragStart.Value;
		int x0 = Math.Max(graphArea.Left, Math.Min(p0.X, e.X)), x1 = Math.Min(graphArea.Right, Math.Max(p0.X, e.X));
		int y0 = Math.Max(graphArea.Top, Math.Min(p0.Y, e.Y)), y1 = Math.Min(graphArea.Bottom, Math.Max(p0.Y, e.Y));
		// With per-series Y axes only the X range is chosen.
		if (visualKernel_rubberZoom2)
		{
			y0 = graphArea.Top;
			y1 = graphArea.Bottom;
		}
		_DragRect = Rectangle.FromLTRB(x0, y0, x1, y1);
		Invalidate();
	}

	protected override void OnMouseUp(MouseEventArgs e)
	{
		base.OnMouseUp(e);
		if (!_DragStart.HasValue)
			return;
		var rect = _DragRect;
		_DragStart = null;
		_DragRect = Rectangle.Empty;
		// A click, or a rectangle too small to mean anything, zooms nothing.
		if (rect.Width >= 4 && rect.Height >= 4)
		{
			double minX = viewBounds.MinX + (rect.Left - graphArea.Left) * viewBounds.Width / Math.Max(1, graphArea.Width);
			double maxX = viewBounds.MinX + (rect.Right - graphArea.Left) * viewBounds.Width / Math.Max(1, graphArea.Width);
			double minY = viewBounds.MinY + (graphArea.Bottom - rect.Bottom) * viewBounds.Height / Math.Max(1, graphArea.Height);
			double maxY = viewBounds.MinY + (graphArea.Bottom - rect.Top) * viewBounds.Height / Math.Max(1, graphArea.Height);
			viewBounds = new Bounds2(minX, maxX, minY, maxY);
			_Zoomed = true;
			LayoutSeries();
		}
		Invalidate();
	}

	protected override void OnMouseDoubleClick(MouseEventArgs e)
	{
		base.OnMouseDoubleClick(e);
		if (e.Button == MouseButtons.Left && _Zoomed)
			ResetZoom();
	}
	#endregion
}
