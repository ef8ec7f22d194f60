/*
 * A WinForms chart control that keeps an ordered list of line series, works out their vertical
 * ranges and plot bands, paints them, and finds the series or point nearest to a mouse position.
 * Adding, removing or clearing series runs LayoutSeries, a repaint and a legend refresh, so both
 * legend views stay in step with the list. Two legends can attach: an external one set through
 * Legend, and an embedded one created by EmbeddedLegend that the user can drag inside the graph
 * area. Hovering a legend item toggles IsDarkTheme on every series with the same ThemeName, and
 * clicking one picks the series drawn thicker. The nested Series2 turns its points into a drawing
 * path and collapses runs of points that land in the same pixel column into filled rectangles.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

public class GraphViewBase : ChartSettingsHost
{
	/// <summary>
	/// In pixels: the gap between the embedded legend and the bottom-right corner of the graph
	/// area, and the default search radius of Series2.FindNearest.
	/// </summary>
	private const int DELTA_CROSS = 10;

	private Legend panelLegend;
	private Legend panelLegendEmbedded;

	/// <summary>
	/// Set as soon as the user drags the embedded legend; from then on UpdateLegendLayout no longer
	/// snaps the legend back to the corner.
	/// </summary>
	private bool isLegendMoved;
	private bool scaleToSelected;
	private bool stackSeries;
	/// <summary>
	/// Where the cursor was inside the legend when the left button went down, so that while
	/// dragging the grabbed spot stays under the pointer.
	/// </summary>
	private Point start_mouse_pos;

	private Series2 selectedSeries;
	private Series2 highlightedSeries;

	private System.ComponentModel.IContainer components;

	/// <summary>
	/// List order is the paint order and, with StackSeries, the top-to-bottom order of the plot
	/// bands.
	/// </summary>
	private List<Series2> chartSeries = new List<Series2>();

	public GraphViewBase()
	{
		InitializeComponent();
	}

	public IEnumerable<Series2> Series
	{
		get { return chartSeries; }
	}

	public bool IsEmpty
	{
		get { return chartSeries.Count == 0; }
	}

	public System.Windows.Forms.ContextMenuStrip LegendContextMenu
	{
		set
		{
			// When no embedded legend exists the value is dropped, so set this only after
			// EmbeddedLegend is turned on.
			if (panelLegendEmbedded != null)
				panelLegendEmbedded.ContextMenuStrip = value;
		}
	}

	public Series2 EmbeddedLegendSeries
	{
		get
		{
			if (panelLegendEmbedded == null)
				return null;

			return (Series2)panelLegendEmbedded.SelectedLineItem;
		}
	}

	protected virtual void ApplyEmbeddedLegendStyle(Legend legendPanel)
	{
	}

	[Category("Appearance")]
	public bool EmbeddedLegend
	{
		get { return panelLegendEmbedded != null; }

		set
		{
			// Returns early when the requested state already holds, so repeated sets neither build
			// a second legend nor dispose a null one.
			if (value == (panelLegendEmbedded != null))
				return;

			if (value)
			{
				panelLegendEmbedded = new Legend();
				panelLegendEmbedded.Cursor = Cursors.SizeAll;
				panelLegendEmbedded.Visible = true;
				panelLegendEmbedded.IsInEmbeddedMode = true;
				panelLegendEmbedded.Parent = this;
				panelLegendEmbedded.chartHolder = this;
				panelLegendEmbedded.BorderStyle = BorderStyle.FixedSingle;
				panelLegendEmbedded.UpdateView();
				panelLegendEmbedded.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
				panelLegendEmbedded.LegendItemClicked += new Legend.LegendItemHandler(Legend_LegendItemClicked);
				panelLegendEmbedded.LegendItemMouseHover += new Legend.LegendToggleHandler(this.Legend_LegendItemMouseHover);
				panelLegendEmbedded.MouseMove += new MouseEventHandler(panelLegendEmbedded_MouseMove);
				panelLegendEmbedded.MouseDown += new MouseEventHandler(panelLegendEmbedded_MouseDown);

				// The subclass style is applied before UpdateLegendLayout so the legend's final
				// size is known when it is pinned to the corner.
				ApplyEmbeddedLegendStyle(panelLegendEmbedded);

				LayoutSeries();
				UpdateLegendLayout();
			}
			else
			{
				panelLegendEmbedded.Dispose();
				panelLegendEmbedded = null;
			}
		}
	}

	void panelLegendEmbedded_MouseDown(object sender, MouseEventArgs e)
	{
		if (e.Button == System.Windows.Forms.MouseButtons.Left)
			start_mouse_pos = e.Location;
	}

	void panelLegendEmbedded_MouseMove(object sender, MouseEventArgs e)
	{
		if (e.Button == System.Windows.Forms.MouseButtons.Left)
		{
			// Converts the pointer to screen coordinates and subtracts the grab offset to get the
			// legend's new top-left. Example: grab at (20,5), pointer at screen (500,300), so the
			// top-left goes to screen (480,295).
			Point pos = panelLegendEmbedded.PointToScreen (e.Location);
			pos.Offset(-start_mouse_pos.X, -start_mouse_pos.Y);

			Point pt = PointToClient(pos);
			// Clamps the legend so it stays inside graphArea; if the legend is wider or taller
			// than the area, the right and bottom checks run last and win.
			if (pt.X < graphArea.Left)
				pt.X = graphArea.Left;
			if (pt.Y < graphArea.Top)
				pt.Y = graphArea.Top;
			if (pt.X >= graphArea.Right - panelLegendEmbedded.Width)
				pt.X = graphArea.Right - panelLegendEmbedded.Width;
			if (pt.Y >= graphArea.Bottom - panelLegendEmbedded.Height)
				pt.Y = graphArea.Bottom - panelLegendEmbedded.Height;

			panelLegendEmbedded.Location = pt;

			isLegendMoved = true;
		}
	}

	[Category("Legend")]
	public Legend Legend
	{
		get { return panelLegend; }

		set
		{
			// Detaches the previous legend by clearing its chartHolder, refreshing it and
			// unsubscribing. Removal works with a new delegate because delegates compare equal by
			// target and method.
			if (panelLegend != null)
			{
				panelLegend.chartHolder = null;
				panelLegend.UpdateView();

				panelLegend.LegendItemClicked -= new Legend.LegendItemHandler(Legend_LegendItemClicked);
				panelLegend.LegendItemMouseHover -= new Legend.LegendToggleHandler(Legend_LegendItemMouseHover);
			}

			panelLegend = value;
			if (panelLegend != null)
			{
				panelLegend.chartHolder = this;
				panelLegend.UpdateView();

				panelLegend.LegendItemClicked += new Legend.LegendItemHandler(Legend_LegendItemClicked);
				panelLegend.LegendItemMouseHover += new Legend.LegendToggleHandler(Legend_LegendItemMouseHover);
			}
		}
	}

	public bool ScaleToSelected
	{
		get { return scaleToSelected; }

		set
		{
			// Layout runs again even when the value does not change.
			scaleToSelected = value;
			LayoutSeries();
		}
	}

	public bool StackSeries
	{
		get { return stackSeries; }
		
		set
		{
			stackSeries = value;
			LayoutSeries();
		}
	}

	public Series2 SelectedSeries
	{
		get { return selectedSeries; }

		set
		{
			selectedSeries = value;
			// Only the scaled layout depends on which series is selected.
			if (scaleToSelected)
				LayoutSeries();
		}
	}

	/// <summary>
	/// Every series whose ThemeName matches is updated, and each set of IsDarkTheme triggers its
	/// own LayoutSeries.
	/// </summary>
	private void Legend_LegendItemMouseHover(IColorScheme item, bool value)
	{
		foreach (Series2 series in chartSeries)
			if (series.ThemeName == item.ThemeName)
				series.IsDarkTheme = value;
	}

	/// <summary>
	/// A null item clears the highlight; if several series share the ThemeName, the last match in
	/// the list wins.
	/// </summary>
	private void Legend_LegendItemClicked(IColorScheme item)
	{
		highlightedSeries = null;

		if (item != null)
		{
			foreach (Series2 series in chartSeries)
				if (series.ThemeName == item.ThemeName)
					highlightedSeries = series;
		}

		Invalidate();
	}

	/// <summary>
	/// Called from the Series2.IsHighContrast setter.
	/// </summary>
	private void LegendItem_Changed(Series2 series)
	{
		Invalidate();
		UpdateLegendLayout();
	}

	public void ClearSeries()
	{
		chartSeries.Clear();
		LayoutSeries();
		Invalidate();
		UpdateLegendLayout();
	}

	public Series2 AddSeries(PointSeries series, Color color, int width, string label)
	{
		// The series keeps this chart as its owner so its setters can repaint or re-layout it.
		Series2 chartLine = new Series2(this, series, color, width, label);
		chartSeries.Add(chartLine);

		LayoutSeries();
		Invalidate();
		UpdateLegendLayout();
		return chartLine;
	}

	public void RemoveSeries(Series2 series)
	{
		chartSeries.Remove(series);
		LayoutSeries();
		Invalidate();
		UpdateLegendLayout();
	}

	/// <summary>
	/// Returns the squared pixel distance. When the series has a defined range, as it does under
	/// ScaleToSelected, the vertical mapping uses that range and the series' plotArea, so stacked
	/// series are measured in their own bands. Example: dx 3 and dy 4 give 25.
	/// </summary>
	public int GetSquaredDistance(double x0, double x1, double y0, double y1, Series2 series)
	{
		if (series.range.IsDefined)
		{
			int dist1 = HorzReal2Virt(x0, true) - HorzReal2Virt(x1, true);
			int dist2 = VertReal2Virt(y0, true, series.range, series.plotArea) - VertReal2Virt(y1, true, series.range, series.plotArea);
			return dist1 * dist1 + dist2 * dist2;
		}
		else
		{
			int dist1 = HorzReal2Virt(x0, true) - HorzReal2Virt(x1, true);
			int dist2 = VertReal2Virt(y0, true) - VertReal2Virt(y1, true);
			return dist1 * dist1 + dist2 * dist2;
		}
	}

	/// <summary>
	/// For each eligible series, interpolates its Y at arg and measures the pixel gap to val. The x
	/// terms are equal, so only the vertical gap counts. Returns the series whose curve passes
	/// nearest; if no series spans arg, the result is null and minDist is int.MaxValue.
	/// </summary>
	public HitResult HitTest(double arg, double val, bool onlyVisible, out int minDist)
	{
		int minSquareDist = int.MaxValue;
		HitResult best = null;

		foreach (Series2 series in chartSeries)
		{
			// onlyVisible skips series flagged IsDarkTheme or IsHighContrast, the same ones
			// OnPaint does not draw.
			if (onlyVisible && (series.IsDarkTheme || series.IsHighContrast))
				continue;

			int index;
			double argVal = series.InterpolateY(arg, out index);
			if (double.IsNaN(argVal))
				continue;

			series.Points.GetPoint(index);

			int curSquareDistance = GetSquaredDistance(arg, arg, val, argVal, series);
			if (curSquareDistance < minSquareDist)
			{
				minSquareDist = curSquareDistance;
				best = new HitResult(arg, argVal, index, series);
			}
		}

		minDist = minSquareDist;
		return best;
	}

	/// <summary>
	/// Interpolation is used here only to find the nearer of the two neighbouring points; then the
	/// X gap in data units is compared. Series that do not span mouseX are skipped.
	/// </summary>
	public Series2.PointReference FindNearestX(double mouseX, bool onlyVisible)
	{
		double minDirectionDist = int.MaxValue;
		Series2.PointReference best = null;

		foreach (Series2 series in chartSeries)
		{
			if (onlyVisible && (series.IsDarkTheme || series.IsHighContrast))
				continue;

			int index;
			if (double.IsNaN(series.InterpolateY(mouseX, out index)))
				continue;

			double xDistance = Math.Abs(series.Points.GetPoint(index).X - mouseX);
			if (xDistance < minDirectionDist)
			{
				minDirectionDist = xDistance;
				best = new Series2.PointReference(series, index);
			}
		}

		return best;
	}

	/// <summary>
	/// Like FindNearestX, but uses a two-dimensional distance converted to pixels on the chart's
	/// shared scale, not on a series' own range.
	/// </summary>
	public Series2.PointReference FindNearestPoint(double mouseX, double mouseY, bool onlyVisible)
	{
		double minDirectionDist = int.MaxValue;
		Series2.PointReference best = null;

		foreach (Series2 series in chartSeries)
		{
			if (onlyVisible && (series.IsDarkTheme || series.IsHighContrast))
				continue;

			int index;
			if (double.IsNaN(series.InterpolateY(mouseX, out index)))
				continue;

			DataPoint point = series.Points.GetPoint(index);

			double xDistance = HorzRealDistance2Virt(Math.Abs(point.X - mouseX));
			double yDistance = VertRealDistance2Virt(Math.Abs(point.Y - mouseY));

			double dirDist = xDistance * xDistance + yDistance * yDistance;
			if (dirDist < minDirectionDist)
			{
				minDirectionDist = dirDist;
				best = new Series2.PointReference(series, index);
			}
		}

		return best;
	}

	/// <summary>
	/// mouseY is already in pixels, and each point's Y is mapped through its series' range and
	/// plotArea, so stacked series are compared inside their own bands.
	/// </summary>
	public Series2.PointReference FindNearestPointByY(double mouseX, int mouseY, bool onlyVisible)
	{
		double minDirectionDist = int.MaxValue;
		Series2.PointReference best = null;

		foreach (Series2 series in chartSeries)
		{
			if (onlyVisible && (series.IsDarkTheme || series.IsHighContrast))
				continue;

			int index;
			if (double.IsNaN(series.InterpolateY(mouseX, out index)))
				continue;

			DataPoint point = series.Points.GetPoint(index);

			int xDistance = HorzRealDistance2Virt(Math.Abs(point.X - mouseX));
			int yDistance = Math.Abs(VertReal2Virt(point.Y, true, series.range, series.plotArea) - mouseY);

			double dirDist = xDistance * xDistance + yDistance * yDistance;
			if (dirDist < minDirectionDist)
			{
				minDirectionDist = dirDist;
				best = new Series2.PointReference(series, index);
			}
		}

		return best;
	}

	/// <summary>
	/// Builds two bounds: range0 from the raw point values, and range1 from the values after the
	/// Volatile conversions, skipping results that are infinite or NaN. When ScaleToSelected
	/// applies to a selected series with a defined range, the other series are left out.
	/// </summary>
	protected override void GetDataRange(out Bounds2 range0, out Bounds2 range1)
	{
		if (chartSeries.Count == 0)
		{
			base.GetDataRange(out range0, out range1);
			return;
		}

		// True only when scaling to the selection is on but nothing is selected.
		visualKernel_rubberZoom2 = scaleToSelected && selectedSeries == null;

		range0 = Bounds2.Inverted();
		range1 = Bounds2.Inverted();
		int amount = 0;
		foreach (Series2 series in chartSeries)
		{
			if (scaleToSelected && selectedSeries != null && selectedSeries.range.IsDefined && series != selectedSeries)
				continue;

			foreach (DataPoint point in series.Points.Points)
			{
				double xvalue = point.X;
				double yvalue;

				range0.MinX = Math.Min(range0.MinX, xvalue);
				range0.MaxX = Math.Max(range0.MaxX, xvalue);

				VertRealValue2Volatile(ref xvalue);
				if (!double.IsInfinity(xvalue) && !double.IsNaN(xvalue))
				{
					range1.MinX = Math.Min(range1.MinX, xvalue);
					range1.MaxX = Math.Max(range1.MaxX, xvalue);
				}
				
				yvalue = point.Y;

				range0.MinY = Math.Min(range0.MinY, yvalue);
				range0.MaxY = Math.Max(range0.MaxY, yvalue);

				HorzRealValue2Volatile(ref yvalue);
				if (!double.IsInfinity(yvalue) && !double.IsNaN(yvalue))
				{
					range1.MinY = Math.Min(range1.MinY, yvalue);
					range1.MaxY = Math.Max(range1.MaxY, yvalue);
				}

				++amount;
			}
		}
		
		// amount stays 0 when every series is empty or skipped, and then the base ranges replace
		// the folded ones.
		if (amount == 0)
			base.GetDataRange(out range0, out range1);
	}

	/// <summary>
	/// Recomputes only the Y extent, from points whose converted X lies inside range's X span.
	/// Unlike GetDataRange, series with IsDarkTheme are skipped. If no point qualifies, MinY and
	/// MaxY become NaN.
	/// </summary>
	protected override void ExpandDataRange (ref Bounds2 range)
	{
		if (chartSeries.Count == 0)
		{
			base.ExpandDataRange(ref range);
			return;
		}

		int amount = 0;
		// Seeded inverted so the first qualifying point replaces both bounds.
		range.MinY = double.MaxValue;
		range.MaxY = double.MinValue;
		foreach (Series2 series in chartSeries)
		{
			if (scaleToSelected && selectedSeries != null && selectedSeries.range.IsDefined && series != selectedSeries)
				continue;
			if (series.IsDarkTheme)
				continue;

			foreach (DataPoint point in series.Points.Points)
			{
				double xvalue = point.X;

				VertRealValue2Volatile(ref xvalue);
				if (double.IsInfinity(xvalue) || double.IsNaN(xvalue) || xvalue < range.MinX || xvalue > range.MaxX)
					continue;

				double yvalue;
				yvalue = point.Y;

				HorzRealValue2Volatile(ref yvalue);
				if (double.IsInfinity(yvalue) || double.IsNaN(yvalue))
					continue;

				range.MinY = Math.Min(range.MinY, yvalue);
				range.MaxY = Math.Max(range.MaxY, yvalue);

				++amount;
			}
		}

		if (amount == 0)
			range.MinY = range.MaxY = double.NaN;
	}

	protected override void OnPaint (PaintEventArgs e)
	{
		base.OnPaint (e);

		// Clips to the graph area grown by 2 pixels in width and height before drawing series.
		Rectangle area = new Rectangle(graphArea.X, graphArea.Y, graphArea.Width + 2, graphArea.Height + 2);
        e.Graphics.SetClip(area);
		Pen pen = null;
		foreach (Series2 series in chartSeries)
		{
			if (series.IsDarkTheme || series.IsHighContrast)
				continue;

			int width = series.LineWidth;
			// The series picked by a legend click is drawn 2 pixels wider.
			if (highlightedSeries == series)
				width += 2;

			Pen seriesPen = new Pen(series.AccentColor, width);
			GraphicsPath circles;
			// GetPath returns the polyline path and, through circles, the rectangles for dense
			// columns; both use the accent color.
			e.Graphics.DrawPath(seriesPen, series.GetPath(out circles));
			if (circles != null)
			{
				using (SolidBrush brush = new SolidBrush(series.AccentColor))
				{
					e.Graphics.FillPath(brush, circles);
				}
			}

			int i = 0;
			foreach (DataPoint point in series.Points.Points)
			{
				// i follows the point order. GetPointStyle falls back to the series Marker;
				// Inherit draws nothing, and None falls through the switch without drawing.
				Series2.MarkerStyle seriesPointType = series.GetPointStyle(i++);

				if (seriesPointType == Series2.MarkerStyle.Inherit)
					continue;

				// A single pen in ForeColor is created on first use and shared by all markers.
				if (pen == null)
					pen = new Pen(new SolidBrush(ForeColor));

				int xp = HorzReal2Virt(point.X, true);
				int yp = VertReal2Virt(point.Y, true, series.range, series.plotArea);

				switch (seriesPointType)
				{
					case Series2.MarkerStyle.Square:
						// A 10 by 10 marker centred on the point's pixel position.
						e.Graphics.DrawRectangle(pen, xp - 5, yp - 5, 10, 10);
						break;

					case Series2.MarkerStyle.Circle:
						e.Graphics.DrawEllipse(pen, xp - 5, yp - 5, 10, 10);
						break;
				}
			}
		}

		e.Graphics.ResetClip();
	}

	/// <summary>
	/// Refreshes both legends. Until the user drags it, the embedded legend is pinned DELTA_CROSS
	/// pixels inside the bottom-right corner. Example: Right 600 and width 120 give Left 470.
	/// </summary>
	internal void UpdateLegendLayout()
	{
		if (panelLegend != null)
			panelLegend.UpdateView();

		if (panelLegendEmbedded != null)
		{
			panelLegendEmbedded.UpdateView();

			if (!isLegendMoved)
			{
				panelLegendEmbedded.Left = graphArea.Right - panelLegendEmbedded.Width - DELTA_CROSS;
				panelLegendEmbedded.Top = graphArea.Bottom - panelLegendEmbedded.Height - DELTA_CROSS;
			}
		}
	}

	/// <summary>
	/// After the base layout, under ScaleToSelected each series gets its own Y range from its
	/// points inside the current view's X span, and with StackSeries a horizontal band of the graph
	/// area. Otherwise ranges are Undefined and plot areas empty, so drawing uses the shared scale.
	/// </summary>
	public override void LayoutSeries()
	{
		base.LayoutSeries();

		int index = 0;
		int amount = chartSeries.Count;
		if (amount != 0)
		{
			Rectangle fullGraphArea = graphArea;
			// Example: height 400 and 4 series give deltaY 100; bands start at top+0, +100, +200
			// and +300, and each is 90 pixels tall, since 9/10 leaves a gap.
			int deltaY = fullGraphArea.Height / amount;

			foreach (Series2 series in chartSeries)
			{
				if (scaleToSelected)
				{
					Bounds2 range1 = base.viewBounds;
					// Seeded inverted so ExpandRange's Min/Max take the first in-view point; if no
					// point is in view, the seeds remain.
					range1.MinY = double.MaxValue;
					range1.MaxY = double.MinValue;

					series.ExpandRange(ref range1);
					series.range = range1;

					if (stackSeries)
						series.plotArea = new Rectangle(fullGraphArea.Left, fullGraphArea.Top + (index++) * deltaY, fullGraphArea.Width, deltaY * 9 / 10);
					else
						series.plotArea = new Rectangle();
				}
				else
				{
					series.range = Bounds2.Undefined;
					series.plotArea = new Rectangle();
				}
			}
			
		}
	}

	protected override void Dispose (bool disposing)
	{
		if (disposing && components != null)
			components.Dispose();
		base.Dispose(disposing);
	}

	private void InitializeComponent()
	{
		this.components = new System.ComponentModel.Container();
		this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
	}

	/// <summary>
	/// Wraps a PointSeries with a color, width, label and flags; its setters repaint or re-layout
	/// the owning chart. range and plotArea are written by LayoutSeries and read by the mapping
	/// calls.
	/// </summary>
	public class Series2 : IColorScheme
	{
		public enum MarkerStyle
		{
			None = 0,
			Inherit = 1,
			Square = 2,
			Circle = 3
		}

		/// <summary>
		/// Holds a series and an index; X, Y and Point read the owner's data each time, so they
		/// follow later changes to it.
		/// </summary>
		public class PointReference
		{
			internal PointReference (Series2 series, int index)
			{
				Owner = series;
				Index = index;
			}

			public double X
			{
				get
				{
					return Owner.Points.GetPoint(Index).X;
				}
			}

			public double Y
			{
				get
				{
					return Owner.Points.GetPoint(Index).Y;
				}
			}

			public DataPoint Point
			{
				get
				{
					return Owner.Points.GetPoint(Index);
				}
			}

			public MarkerStyle Style
			{
				get
				{
					// Falls back to the series Marker when there is no per-point array or the
					// index is beyond it.
					if (Owner.pointStyles == null || Owner.pointStyles.Length <= Index)
						return Owner.Marker;
					return Owner.pointStyles[Index];
				}

				set
				{
					// Reallocates the array when it is missing or its length differs from the
					// point count, which drops earlier per-point styles. New entries hold None
					// (0), so the other points then show no marker instead of the series Marker.
					if (Owner.pointStyles == null || Owner.pointStyles.Length != Owner.Points.Points.Count)
						Owner.pointStyles = new MarkerStyle[Owner.Points.Points.Count];
					Owner.pointStyles[Index] = value;
					Owner.chart.Invalidate();
				}
			}

			public Series2 Owner
			{
				get;
				private set;
			}
			private int Index;
		}

		/// <summary>
		/// Tracks the pixel bounding box of points that fall in one column or a few adjacent
		/// columns, so they can be drawn as a single filled rectangle instead of many segments.
		/// </summary>
		private class SegmentMerger
		{
			public int MinX, MaxX;
			public int MinY, MaxY;

			public SegmentMerger(int xp)
			{
				MinX = MaxX = xp;
				// X starts at the given column; Y is seeded inverted so the first Extend sets it.
				MinY = int.MaxValue; MaxY = int.MinValue;
			}

			public void Extend(PlotPoint pt)
			{
				MinX = Math.Min(MinX, pt.X);
				MaxX = Math.Max(MaxX, pt.X);

				MinY = Math.Min(MinY, pt.Y);
				MaxY = Math.Max(MaxY, pt.Y);
			}

			public void AppendTo(ref GraphicsPath path)
			{
				if (path == null)
					path = new GraphicsPath();

				// The +1 makes a single-pixel box 1 by 1.
				path.AddRectangle(new Rectangle(this.MinX, MinY, MaxX-MinX+1, MaxY-MinY+1));
			}

			/// <summary>
			/// Accepts a point in the box's rightmost column, or in the next column while the box
			/// is still under 5 columns wide. Example: with MinX 100, columns up to 104 can be
			/// added and 105 cannot.
			/// </summary>
			public bool CanMerge (PlotPoint pt)
			{
				if (pt.X == MaxX) 
					return true;

				if (pt.X == MaxX + 1 && pt.X < MinX + 5) 
					return true;

				return false;
			}
		}

		public object Tag;
		private GraphViewBase chart;
		private PointSeries series;
		private Color color;
		private string label;
		private int width;
		private bool isHidden;
		private bool displayOnlyUnitedPoints;
		private MarkerStyle[] pointStyles;
		/// <summary>
		/// Undefined and empty unless LayoutSeries runs with ScaleToSelected.
		/// </summary>
		public Bounds2 range;
		public Rectangle plotArea;

		public MarkerStyle Marker
		{
			get 
			{ 
				return seriesPointType;
			}

			set
			{
				seriesPointType = value;
				chart.Invalidate();
			}
		}

		public int LineWidth
		{
			get
			{
				return width;
			}

			set
			{
				width = value;
				chart.Invalidate();
			}
		}

		public string ThemeName
		{
			get { return label; }
            set
            {
                label = value;
                chart.LayoutSeries();
            }
		}

		public Color AccentColor
		{
			get { return color; }
            set
            {
                color = value;
                chart.Invalidate();
            }
		}

		public bool IsDarkTheme
		{
			get { return isHidden; }
            set
            {
                isHidden = value;
                chart.LayoutSeries();
            }
		}

		public bool IsHighContrast
		{
			get { return displayOnlyUnitedPoints; }
            set
            {
                displayOnlyUnitedPoints = value;
                chart.LegendItem_Changed(this);
            }
		}

		public PointSeries Points
		{
			get { return series; }
		}

		/// <summary>
		/// With the default Inherit, no markers are drawn unless Marker or a per-point style is
		/// changed.
		/// </summary>
		private MarkerStyle seriesPointType = MarkerStyle.Inherit;

		internal Series2 (GraphViewBase chart, PointSeries series, Color color, int width, string label)
		{
			this.chart = chart;
			this.series = series;
			this.color = color;
			this.label = label;
			this.width = width;
		}

		/// <summary>
		/// Keeps the points whose X falls within the graph area, plus the point just before the
		/// left edge and the first one past the right edge, so lines reach both edges. It converts
		/// them to pixels and builds polylines, and turns runs of points that share a column into
		/// SegmentMerger rectangles returned through circles.
		/// </summary>
		internal GraphicsPath GetPath(out GraphicsPath circles)
		{
			GraphicsPath path = new GraphicsPath();
			circles = null;

			Rectangle area = chart.graphArea;
			double minX = chart.HorzVirt2Real(area.Left, true);
            double maxX = chart.HorzVirt2Real(area.Right, true);

			IList<DataPoint> points = series.Points;

			if (points.Count > 0)
			{
				var virtLine = new List<Point>(series.Count);
				SegmentMerger selPath = null;

				int pos0 = 0, pos1;
				SamplePoint[] unchPoints = null;
				for (pos1 = 0; pos1 < points.Count; pos1++)
				{
					double v = points[pos1].X;
					if (!(v < minX))
					{
						if (unchPoints == null)
						{
							// Example: X values 0,1,2,3 with minX 1.5 give pos0 1, so the kept
							// points start at X 1.
							pos0 = Math.Max(0, pos1 - 1);
							unchPoints = new SamplePoint[points.Count - pos0];
							unchPoints[0] = new SamplePoint(points[pos0].X, points[pos0].Y);
						}
						unchPoints[pos1 - pos0] = new SamplePoint(v, points[pos1].Y);

						if (v > maxX)
						{
							// Trims the array to end at the first point beyond maxX.
							Array.Resize(ref unchPoints, pos1 - pos0 + 1);
							break;
						}
					}
				}

				PlotPoint[] pts = chart.Real2Virt(unchPoints, true, range, plotArea);
				for (int j = 0; j < pts.Length; j++)
				{
					PlotPoint pt = pts[j];

					if (j > 0)
					{
						// A point joins the merged box when it shares a column with the previous
						// point or the box can take it; the pending polyline is flushed first so
						// lines and boxes stay separate.
						if (pt.X == pts[j - 1].X || selPath != null && selPath.CanMerge(pt))
						{
							FlushLine(virtLine, path);

							if (selPath == null)
								selPath = new SegmentMerger(pt.X);

							selPath.Extend(pts[j-1]);
							selPath.Extend(pt);
							continue;
						}
					}

					// When a merged run ends, its box goes into circles and a new polyline starts
					// at the last merged point so the line joins it.
					if (selPath != null) 
					{
						selPath.AppendTo(ref circles);
						selPath = null;
						virtLine.Add(new Point(pts[j-1].X, pts[j-1].Y));
					}

					virtLine.Add(new Point(pt.X, pt.Y));
				}

				if (selPath != null)
				{
					selPath.AppendTo(ref circles);
					selPath = null;
				}

				FlushLine(virtLine, path);
			}

			return path;
		}

		/// <summary>
		/// Only runs of two or more points become a figure; StartFigure keeps separate runs
		/// unconnected, and the list is always cleared.
		/// </summary>
		private static void FlushLine(List<Point> virtLine, GraphicsPath path)
		{
			if (virtLine.Count > 1)
			{
				path.StartFigure();
				path.AddLines(virtLine.ToArray());
			}
			virtLine.Clear();
		}

		public PointReference FindNearest(double x, double y)
		{
			return FindNearestPoint(x, y, DELTA_CROSS);
		}

		/// <summary>
		/// Divides each offset by the radius converted to data units, so a value below 1 means the
		/// point lies within maxDistance pixels, elliptically. The break after the first point
		/// beyond x relies on points being in increasing X. Example: an X radius of 0.5, with the
		/// point 0.25 away in X and 0 in Y, gives 0.25, which is a hit.
		/// </summary>
		public PointReference FindNearestPoint(double x, double y, int maxDistance)
		{
			int index = 0;
			double max = double.MaxValue;
			double amountX = chart.HorzVirtDistance2Real(maxDistance);
			double amountY = chart.VertVirtDistance2Real(maxDistance);

			for (int i = 0; i < series.Points.Count; i++)
			{
				DataPoint point = series.GetPoint(i);
				double tx = (x - point.X) / amountX;
				double ty = (y - point.Y) / amountY;
				
				double value = tx * tx + ty * ty;
				if (value < max)
				{
					index = i;
					max = value;
				}

				if (point.X > x)
					break;
			}

			if (max < 1)
				return new PointReference(this, index);

			return null;
		}

		public double GetValueAt(double arg)
		{
			int index;
			return InterpolateY(arg, out index);
		}

		/// <summary>
		/// Scans for the first point with X not below arg. Returns NaN when arg lies before the
		/// first point or after the last; otherwise interpolates linearly, with argIndex set to the
		/// nearer neighbour and ties going to the right. Example: (0,10) and (4,30) at arg 1 give
		/// 15, with argIndex 0.
		/// </summary>
		public double InterpolateY(double arg, out int argIndex)
		{
			argIndex = 0;
			for (int i = 0; i < series.Points.Count; i++)
			{
				DataPoint point = series.GetPoint(i);
				
				if (!(point.X < arg))
				{
					if (point.X == arg)
						return point.Y;

					if (i == 0)
						return double.NaN;

					DataPoint prevPoint = series.GetPoint(i - 1);
					double deltaX = point.X - prevPoint.X;
					double deltaY = point.Y - prevPoint.Y;

					if (arg - prevPoint.X < point.X - arg)
						argIndex = i - 1;
					else
						argIndex = i;

					return prevPoint.Y + (arg - prevPoint.X) * deltaY / deltaX;
				}
			}

			return double.NaN;
		}

		public void ClearPointStyles()
		{
			pointStyles = null;
			chart.Invalidate();
		}

		public MarkerStyle GetPointStyle(int index)
		{
			if (pointStyles == null || pointStyles.Length <= index)
				return seriesPointType;
			return pointStyles[index];
		}

		/// <summary>
		/// Folds in the Y of points inside the X span; the break at the first point past MaxX
		/// relies on the points being ordered by X.
		/// </summary>
		internal void ExpandRange(ref Bounds2 rangeBasedOnX)
		{
			foreach (DataPoint point in series.Points)
			{
				double xval = point.X;
				double yval = point.Y;

				if (xval < rangeBasedOnX.MinX)
					continue;

				if (xval > rangeBasedOnX.MaxX)
					break;

				rangeBasedOnX.MinY = Math.Min(rangeBasedOnX.MinY, yval);
				rangeBasedOnX.MaxY = Math.Max(rangeBasedOnX.MaxY, yval);
			}
		}
	}

	/// <summary>
	/// Holds the interpolated position and the index of the nearer data point; Reference returns a
	/// new PointReference on every read.
	/// </summary>
	public class HitResult // closest possible point
	{
		private double x;
		private double y;
		private Series2 lastSeries;
		private int lastIndex;

		public double X
		{
			get { return x; }
		}

		public double Y
		{
			get { return y; }
		}

		public Series2 Owner
		{
			get { return lastSeries; }
		}

		public Series2.PointReference Reference
		{
			get { return new Series2.PointReference(lastSeries, lastIndex); }
		}

		internal HitResult(double x, double y, int index, Series2 series)
		{
			this.x = x;
			this.y = y;
			this.lastIndex = index;
			this.lastSeries = series;
		}
	}
}
