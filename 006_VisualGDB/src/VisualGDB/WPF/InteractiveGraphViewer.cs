using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using VisualGDB.GUI.AdvancedAnalysis.LiveWatch;

namespace VisualGDB.WPF
{
	/// <summary>
	/// A Windows Forms plot of one or more graphs over a common X axis (usually time). The graphs
	/// share one Y scale or get one each (ScaleIndependently), and are drawn over each other or in
	/// bands of their own (ShowGraphsInSeparateBands). Dragging the mouse selects an X range: the
	/// checked range functions (min, max, average...) of each graph over it are shown in the legend,
	/// and the range can be zoomed into; ZoomOut goes back. The point under the mouse is shown with
	/// the value of each graph there. The owner formats the axis labels (FormatXValue,
	/// FormatYValue).
	/// </summary>
	internal class InteractiveGraphViewer : ChartSource
	{
		/// <summary>
		/// Extra information a graph's owner can attach to it (OriginalGraphAssociatedObject): the
		/// values as they were written, for the legend and the range functions.
		/// </summary>
		public interface IGuidProvider
		{
			/// <summary>Whether the X values are real times (rather than row numbers).</summary>
			bool HasMeaningfulTimes { get; }
			string Name { get; }
			/// <summary>The values whose X lies in the range.</summary>
			object[] GetValues(double left, double right);
			/// <summary>The value written at exactly that X; null when there is none.</summary>
			XValueWrapper LookupValue(double x);
		}

		/// <summary>One graph shown by the viewer.</summary>
		public class GraphData
		{
			public readonly PointSeries Points;
			public readonly Color Color;
			public readonly int LineWidth;
			public readonly string Name;
			/// <summary>Set by the owner (an IGuidProvider gives the values as written).</summary>
			public object OriginalGraphAssociatedObject;
			/// <summary>Free for the owner.</summary>
			public object Tag;

			public GraphData(PointSeries points, Color color, int lineWidth, string name)
			{
				Points = points;
				Color = color;
				LineWidth = Math.Max(1, lineWidth);
				Name = name;
			}
		}

		/// <summary>A range of X values.</summary>
		public struct XRange
		{
			public double Left, Right;

			public XRange(double left, double right)
			{
				Left = Math.Min(left, right);
				Right = Math.Max(left, right);
			}

			public bool IsEmpty => !(Right > Left);
		}

		/// <summary>A function computed over the values of a graph in the selected range.</summary>
		public class RangeFunction : ICheckableFunction
		{
			readonly Func<double[], double> _Compute;

			public RangeFunction(string name, Func<double[], double> compute)
			{
				Name = name;
				_Compute = compute;
			}

			public string Name { get; }
			public bool IsChecked { get; set; }

			public double Compute(double[] values) => values.Length == 0 ? double.NaN : _Compute(values);

			public override string ToString() => Name;
		}

		public delegate void ValueFormatHandler(object Sender, double Value, ref string FormattedValue);

		/// <summary>Formats a value of the X axis (labels, cursor).</summary>
		public event ValueFormatHandler FormatXValue;
		/// <summary>Formats a value of the Y axis (labels, cursor).</summary>
		public event ValueFormatHandler FormatYValue;

		const int AxisMargin = 48;
		const int BottomMargin = 22;
		const int TopMargin = 6;
		const int RightMargin = 8;

		readonly IViewModelHost _Host;
		readonly List<GraphData> _Graphs = new List<GraphData>();
		readonly Stack<XRange?> _ZoomHistory = new Stack<XRange?>();
		XRange? _View;
		XRange? _Selection;
		double? _SelectionStart;
		Point? _Hover;
		double _GridStep;
		bool _ShowLegend, _AlwaysShowZero, _ScaleIndependently, _SeparateBands;

		public InteractiveGraphViewer(IViewModelHost host)
		{
			_Host = host;
			SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
			BackColor = SystemColors.Window;
			ForeColor = SystemColors.WindowText;
			RangeFunctions = CreateRangeFunctions();
		}

		static RangeFunction[] CreateRangeFunctions()
		{
			var all = new[]
			{
				new RangeFunction("min", v => v.Min()),
				new RangeFunction("max", v => v.Max()),
				new RangeFunction("average", v => v.Average()),
				new RangeFunction("sum", v => v.Sum()),
				new RangeFunction("count", v => v.Length),
			};
			string enabled = null;
			try
			{
				enabled = HostHelpers.AppServices.AppSettings.Embedded.LiveVariables.RangeFunctions;
			}
			catch
			{
				// Without settings the defaults below apply.
			}
			var names = new HashSet<string>((enabled ?? "min;max;average").Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(n => n.Trim()), StringComparer.InvariantCultureIgnoreCase);
			foreach (var f in all)
				f.IsChecked = names.Contains(f.Name);
			return all;
		}

		#region Options

		public bool ShowLegend
		{
			get => _ShowLegend;
			set { _ShowLegend = value; Invalidate(); }
		}

		/// <summary>The Y scale always takes in 0.</summary>
		public bool AlwaysShowZero
		{
			get => _AlwaysShowZero;
			set { _AlwaysShowZero = value; Invalidate(); }
		}

		/// <summary>Each graph is scaled to its own minimum and maximum.</summary>
		public bool ScaleIndependently
		{
			get => _ScaleIndependently;
			set { _ScaleIndependently = value; Invalidate(); }
		}

		/// <summary>Each graph is drawn in a horizontal band of its own.</summary>
		public bool ShowGraphsInSeparateBands
		{
			get => _SeparateBands;
			set { _SeparateBands = value; Invalidate(); }
		}

		/// <summary>The functions computed over a selected range; checked ones are shown.</summary>
		public ICheckableFunction[] RangeFunctions { get; }

		/// <summary>The selected X range; empty when nothing is selected.</summary>
		public XRange SelectedRange => _Selection ?? default(XRange);

		/// <summary>Makes the X grid be computed again (e.g. after the label format changed).</summary>
		public void InvalidateGridStep()
		{
			_GridStep = 0;
			Invalidate();
		}

		#endregion

		#region Graphs

		public GraphData AddGraph(PointSeries points, Color color, int lineWidth, string name)
		{
			var graph = new GraphData(points ?? new PointSeries(), color, lineWidth, name);
			_Graphs.Add(graph);
			_GridStep = 0;
			Invalidate();
			return graph;
		}

		/// <summary>Removes every graph, the selection and the zoom.</summary>
		public void ClearGraphs()
		{
			_Graphs.Clear();
			_Selection = null;
			_View = null;
			_ZoomHistory.Clear();
			_GridStep = 0;
			UpdateCanZoomOut();
			Invalidate();
		}

		protected IReadOnlyList<GraphData> Graphs => _Graphs;

		/// <summary>A color of the given one mixed with white, for lines on dark or busy backgrounds.</summary>
		public Color LightenColor(Color color)
		{
			const double amount = 0.25;
			return Color.FromArgb(color.A, (int)(color.R + (255 - color.R) * amount), (int)(color.G + (255 - color.G) * amount), (int)(color.B + (255 - color.B) * amount));
		}

		#endregion

		#region Zoom

		public void ZoomIntoRange(double left, double right)
		{
			var range = new XRange(left, right);
			if (range.IsEmpty)
				return;
			_ZoomHistory.Push(_View);
			_View = range;
			_Selection = null;
			_GridStep = 0;
			UpdateCanZoomOut();
			Invalidate();
		}

		public void ZoomOut()
		{
			if (_ZoomHistory.Count == 0)
				return;
			_View = _ZoomHistory.Pop();
			_GridStep = 0;
			UpdateCanZoomOut();
			Invalidate();
		}

		/// <summary>Shows every point again and forgets the zoom history.</summary>
		protected void ResetView()
		{
			_ZoomHistory.Clear();
			_View = null;
			_Selection = null;
			_GridStep = 0;
			UpdateCanZoomOut();
			Invalidate();
		}

		void UpdateCanZoomOut()
		{
			if (_Host != null)
				_Host.CanZoomOut = _ZoomHistory.Count > 0;
		}

		#endregion

		#region Geometry

		protected Rectangle PlotArea => new Rectangle(AxisMargin, TopMargin, Math.Max(1, ClientSize.Width - AxisMargin - RightMargin), Math.Max(1, ClientSize.Height - TopMargin - BottomMargin));

		/// <summary>The X range shown: the zoom, or all points.</summary>
		protected XRange VisibleRange
		{
			get
			{
				if (_View.HasValue)
					return _View.Value;
				double min = double.MaxValue, max = double.MinValue;
				foreach (var g in _Graphs)
				{
					var points = g.Points.Points;
					if (points.Count == 0)
						continue;
					min = Math.Min(min, points[0].X);
					max = Math.Max(max, points[points.Count - 1].X);
				}
				if (min > max)
					return new XRange(0, 1);
				if (max <= min)
					return new XRange(min - 0.5, min + 0.5);
				return new XRange(min, max);
			}
		}

		protected double ToDataX(int pixelX)
		{
			var area = PlotArea;
			var range = VisibleRange;
			return range.Left + (pixelX - area.Left) * (range.Right - range.Left) / area.Width;
		}

		protected float ToPixelX(double x)
		{
			var area = PlotArea;
			var range = VisibleRange;
			return (float)(area.Left + (x - range.Left) * area.Width / (range.Right - range.Left));
		}

		/// <summary>The band (vertical part of the plot area) where a graph is drawn.</summary>
		protected Rectangle GetBand(int graphIndex)
		{
			var area = PlotArea;
			if (!_SeparateBands || _Graphs.Count <= 1)
				return area;
			int height = area.Height / _Graphs.Count;
			return new Rectangle(area.Left, area.Top + graphIndex * height, area.Width, Math.Max(1, height - 2));
		}

		/// <summary>The Y range a graph is scaled to.</summary>
		protected void GetYRange(int graphIndex, out double min, out double max)
		{
			min = double.MaxValue;
			max = double.MinValue;
			var range = VisibleRange;
			IEnumerable<GraphData> scaled = (_ScaleIndependently || _SeparateBands) ? new[] { _Graphs[graphIndex] } : (IEnumerable<GraphData>)_Graphs;
			foreach (var g in scaled)
				foreach (var p in g.Points.Points)
					if (p.X >= range.Left && p.X <= range.Right && !double.IsNaN(p.Y) && !double.IsInfinity(p.Y))
					{
						min = Math.Min(min, p.Y);
						max = Math.Max(max, p.Y);
					}
			if (min > max)
			{
				min = 0;
				max = 1;
			}
			if (_AlwaysShowZero)
			{
				min = Math.Min(min, 0);
				max = Math.Max(max, 0);
			}
			if (max <= min)
			{
				min -= 0.5;
				max += 0.5;
			}
		}

		protected float ToPixelY(int graphIndex, double y)
		{
			var band = GetBand(graphIndex);
			GetYRange(graphIndex, out double min, out double max);
			return (float)(band.Bottom - (y - min) * band.Height / (max - min));
		}

		#endregion

		#region Formatting

		protected string FormatX(double value)
		{
			string text = value.ToString("g6");
			FormatXValue?.Invoke(this, value, ref text);
			return text;
		}

		protected string FormatY(double value)
		{
			string text = value.ToString("g6");
			FormatYValue?.Invoke(this, value, ref text);
			return text;
		}

		/// <summary>A round step (1, 2 or 5 times a power of ten) giving about the wanted number of lines.</summary>
		static double NiceStep(double span, int lines)
		{
			if (!(span > 0) || lines <= 0)
				return 1;
			double raw = span / lines;
			double power = Math.Pow(10, Math.Floor(Math.Log10(raw)));
			double fraction = raw / power;
			double nice = fraction < 1.5 ? 1 : fraction < 3.5 ? 2 : fraction < 7.5 ? 5 : 10;
			return nice * power;
		}

		#endregion

		#region Painting

		protected override void OnPaint(PaintEventArgs e)
		{
			var g = e.Graphics;
			g.Clear(BackColor);
			g.SmoothingMode = SmoothingMode.AntiAlias;
			var area = PlotArea;
			var range = VisibleRange;

			using (var gridPen = new Pen(Color.FromArgb(48, ForeColor)))
			using (var textBrush = new SolidBrush(ForeColor))
			{
				// Vertical grid with the X labels.
				if (!(_GridStep > 0))
					_GridStep = NiceStep(range.Right - range.Left, Math.Max(1, area.Width / 90));
				for (double x = Math.Ceiling(range.Left / _GridStep) * _GridStep; x <= range.Right; x += _GridStep)
				{
					float px = ToPixelX(x);
					g.DrawLine(gridPen, px, area.Top, px, area.Bottom);
					var label = FormatX(x);
					var size = g.MeasureString(label, Font);
					g.DrawString(label, Font, textBrush, px - size.Width / 2, area.Bottom + 2);
				}

				// Horizontal grid with the Y labels of each band.
				for (int i = 0; i < (_SeparateBands ? _Graphs.Count : Math.Min(1, _Graphs.Count)); i++)
				{
					var band = GetBand(i);
					GetYRange(i, out double min, out double max);
					double step = NiceStep(max - min, Math.Max(1, band.Height / 40));
					for (double y = Math.Ceiling(min / step) * step; y <= max; y += step)
					{
						float py = ToPixelY(i, y);
						g.DrawLine(gridPen, area.Left, py, area.Right, py);
						var label = FormatY(y);
						var size = g.MeasureString(label, Font);
						g.DrawString(label, Font, textBrush, area.Left - size.Width - 2, py - size.Height / 2);
					}
				}

				g.DrawRectangle(gridPen, area);

				// The selected range.
				if (_Selection.HasValue && !_Selection.Value.IsEmpty)
				{
					float left = Math.Max(area.Left, ToPixelX(_Selection.Value.Left));
					float right = Math.Min(area.Right, ToPixelX(_Selection.Value.Right));
					if (right > left)
						using (var selectionBrush = new SolidBrush(Color.FromArgb(48, SystemColors.Highlight)))
							g.FillRectangle(selectionBrush, left, area.Top, right - left, area.Height);
				}

				// The graphs.
				var clip = g.Clip;
				g.SetClip(area);
				for (int i = 0; i < _Graphs.Count; i++)
					DrawGraph(g, i, range);
				g.Clip = clip;

				// The cursor line.
				if (_Hover.HasValue && area.Contains(_Hover.Value))
					using (var cursorPen = new Pen(Color.FromArgb(128, ForeColor)) { DashStyle = DashStyle.Dot })
						g.DrawLine(cursorPen, _Hover.Value.X, area.Top, _Hover.Value.X, area.Bottom);

				if (_ShowLegend && _Graphs.Count > 0)
					DrawLegend(g, area, textBrush);
			}

			base.OnPaint(e);
		}

		void DrawGraph(Graphics g, int index, XRange range)
		{
			var graph = _Graphs[index];
			var points = graph.Points.Points;
			var pixels = new List<PointF>();
			for (int i = 0; i < points.Count; i++)
			{
				var p = points[i];
				// One point on each side of the range keeps the lines running to the edges.
				bool inside = p.X >= range.Left && p.X <= range.Right;
				bool nextInside = i + 1 < points.Count && points[i + 1].X >= range.Left;
				bool prevInside = i > 0 && points[i - 1].X <= range.Right;
				if (!inside && !(p.X < range.Left && nextInside) && !(p.X > range.Right && prevInside))
					continue;
				if (double.IsNaN(p.Y) || double.IsInfinity(p.Y))
					continue;
				pixels.Add(new PointF(ToPixelX(p.X), ToPixelY(index, p.Y)));
			}

			using (var pen = new Pen(graph.Color, graph.LineWidth))
			{
				if (pixels.Count > 1)
					g.DrawLines(pen, pixels.ToArray());
				else if (pixels.Count == 1)
					g.FillEllipse(new SolidBrush(graph.Color), pixels[0].X - 2, pixels[0].Y - 2, 4, 4);
			}
		}

		/// <summary>
		/// The legend: each graph's name, its value under the cursor and the checked range functions
		/// over the selection.
		/// </summary>
		void DrawLegend(Graphics g, Rectangle area, Brush textBrush)
		{
			double? hoverX = _Hover.HasValue && area.Contains(_Hover.Value) ? ToDataX(_Hover.Value.X) : (double?)null;
			var lines = new List<Tuple<Color, string>>();
			foreach (var graph in _Graphs)
			{
				string text = graph.Name ?? "";
				if (hoverX.HasValue)
				{
					string value = DescribeValueAt(graph, hoverX.Value);
					if (value != null)
						text += " = " + value;
				}
				if (_Selection.HasValue && !_Selection.Value.IsEmpty)
				{
					var values = GetRangeValues(graph, _Selection.Value);
					foreach (var f in RangeFunctions.OfType<RangeFunction>().Where(f => f.IsChecked))
						text += string.Format(", {0} {1}", f.Name, FormatY(f.Compute(values)));
				}
				lines.Add(Tuple.Create(graph.Color, text));
			}
			if (hoverX.HasValue)
				lines.Insert(0, Tuple.Create(Color.Empty, FormatX(hoverX.Value)));

			float width = lines.Max(l => g.MeasureString(l.Item2, Font).Width) + 20;
			float lineHeight = Font.GetHeight(g) + 2;
			var box = new RectangleF(area.Right - width - 4, area.Top + 4, width, lineHeight * lines.Count + 4);
			using (var background = new SolidBrush(Color.FromArgb(200, BackColor)))
			using (var border = new Pen(Color.FromArgb(96, ForeColor)))
			{
				g.FillRectangle(background, box);
				g.DrawRectangle(border, box.X, box.Y, box.Width, box.Height);
			}
			for (int i = 0; i < lines.Count; i++)
			{
				float y = box.Top + 2 + i * lineHeight;
				if (!lines[i].Item1.IsEmpty)
					using (var swatch = new SolidBrush(lines[i].Item1))
						g.FillRectangle(swatch, box.Left + 4, y + lineHeight / 2 - 4, 10, 8);
				g.DrawString(lines[i].Item2, Font, textBrush, box.Left + 18, y);
			}
		}

		/// <summary>
		/// The point of a graph nearest to the X value (by X).
		/// </summary>
		protected static int FindNearestIndex(PointSeries series, double x)
		{
			var points = series.Points;
			if (points.Count == 0)
				return -1;
			int lo = 0, hi = points.Count - 1;
			while (lo < hi)
			{
				int mid = (lo + hi) / 2;
				if (points[mid].X < x)
					lo = mid + 1;
				else
					hi = mid;
			}
			if (lo > 0 && Math.Abs(points[lo - 1].X - x) <= Math.Abs(points[lo].X - x))
				lo--;
			return lo;
		}

		/// <summary>
		/// How the value of a graph near X is shown; the owner's values as written when it provides them.
		/// </summary>
		protected virtual string DescribeValueAt(GraphData graph, double x)
		{
			int index = FindNearestIndex(graph.Points, x);
			if (index < 0)
				return null;
			var point = graph.Points.Points[index];
			if (graph.OriginalGraphAssociatedObject is IGuidProvider provider)
			{
				var written = provider.LookupValue(point.X);
				if (written != null)
					return provider.HasMeaningfulTimes ? written + " @ " + written.TimeLabel : written.ToString();
			}
			return FormatY(point.Y);
		}

		static double[] GetRangeValues(GraphData graph, XRange range)
		{
			if (graph.OriginalGraphAssociatedObject is IGuidProvider provider)
			{
				var written = provider.GetValues(range.Left, range.Right);
				if (written != null)
					return written.Select(v => { try { return Convert.ToDouble(v); } catch { return double.NaN; } }).Where(v => !double.IsNaN(v)).ToArray();
			}
			return graph.Points.Points.Where(p => p.X >= range.Left && p.X <= range.Right && !double.IsNaN(p.Y)).Select(p => p.Y).ToArray();
		}

		#endregion

		#region Mouse

		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown(e);
			if (e.Button == MouseButtons.Left && PlotArea.Contains(e.Location))
			{
				_SelectionStart = ToDataX(e.X);
				_Selection = null;
				Invalidate();
			}
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			_Hover = e.Location;
			if (_SelectionStart.HasValue && e.Button == MouseButtons.Left)
				_Selection = new XRange(_SelectionStart.Value, ToDataX(Math.Max(PlotArea.Left, Math.Min(PlotArea.Right, e.X))));
			Invalidate();
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			base.OnMouseUp(e);
			_SelectionStart = null;
		}

		protected override void OnMouseLeave(EventArgs e)
		{
			base.OnMouseLeave(e);
			_Hover = null;
			Invalidate();
		}

		protected override void OnMouseDoubleClick(MouseEventArgs e)
		{
			base.OnMouseDoubleClick(e);
			if (PlotArea.Contains(e.Location))
				OnPointDoubleClick(new ChartMouseEventArgs(e.X, e.Y));
		}

		protected override void OnMouseWheel(MouseEventArgs e)
		{
			base.OnMouseWheel(e);
			// The wheel zooms around the pointer: in by a third, or out again.
			if (e.Delta > 0)
			{
				var range = VisibleRange;
				double center = ToDataX(e.X), half = (range.Right - range.Left) / 3;
				ZoomIntoRange(center - half, center + half);
			}
			else
				ZoomOut();
		}

		#endregion
	}
}
