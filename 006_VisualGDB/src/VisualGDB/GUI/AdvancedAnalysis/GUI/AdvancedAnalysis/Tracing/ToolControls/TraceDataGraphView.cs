using System;
using System.Drawing;
using VisualGDB.WPF;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.ToolControls
{
	/// <summary>
	/// The graph of the trace data window: one graph per traced value, plotted against the event
	/// number or another traced value. A double click on a point lets the window go to the event
	/// the point came from (through the graph's Tag, which maps points back to events and gives
	/// the value shown for a point).
	/// </summary>
	internal class TraceDataGraphView : InteractiveGraphViewer
	{
		/// <summary>The point found by FindClosestPoint and its graph.</summary>
		public class ClosestPoint
		{
			public GraphData graph;
			public DataPoint point;
		}

		public TraceDataGraphView(IViewModelHost host)
			: base(host)
		{
			ShowLegend = true;
		}

		/// <summary>The same as ClearGraphs.</summary>
		public void ClearAll() => ClearGraphs();

		/// <summary>The same as ShowGraphsInSeparateBands.</summary>
		public bool SeparateScales
		{
			get => ShowGraphsInSeparateBands;
			set => ShowGraphsInSeparateBands = value;
		}

		/// <summary>The same as AlwaysShowZero.</summary>
		public bool PlotZeroYValue
		{
			get => AlwaysShowZero;
			set => AlwaysShowZero = value;
		}

		/// <summary>Shows every point again.</summary>
		public void ResetZoom() => ResetView();

		public void ApplyVisualSettings(GalleRio.CppEngine.CodeVisualSettings settings)
		{
			if (settings.ToolWindowBackground != default(Color))
				BackColor = settings.ToolWindowBackground;
			if (settings.ToolWindowText != default(Color))
				ForeColor = settings.ToolWindowText;
			Invalidate();
		}

		/// <summary>
		/// The X value at a horizontal position of the control; with clampToPlot, positions left or
		/// right of the plot give its edges.
		/// </summary>
		public double GetDataX(int pixelX, bool clampToPlot)
		{
			var area = PlotArea;
			if (clampToPlot)
				pixelX = Math.Max(area.Left, Math.Min(area.Right, pixelX));
			return ToDataX(pixelX);
		}

		/// <summary>
		/// The point nearest on screen to the X value and the vertical position (in pixels); with
		/// visibleOnly, points outside the shown X range are not taken. Null when there are none.
		/// </summary>
		public ClosestPoint FindClosestPoint(double x, int pixelY, bool visibleOnly)
		{
			var range = VisibleRange;
			float targetX = ToPixelX(x);
			ClosestPoint best = null;
			double bestDistance = double.MaxValue;
			for (int i = 0; i < Graphs.Count; i++)
			{
				var graph = Graphs[i];
				int index = FindNearestIndex(graph.Points, x);
				if (index < 0)
					continue;
				var point = graph.Points.Points[index];
				if (visibleOnly && (point.X < range.Left || point.X > range.Right))
					continue;
				if (double.IsNaN(point.Y) || double.IsInfinity(point.Y))
					continue;
				double dx = ToPixelX(point.X) - targetX, dy = ToPixelY(i, point.Y) - pixelY;
				double distance = dx * dx + dy * dy;
				if (distance < bestDistance)
				{
					bestDistance = distance;
					best = new ClosestPoint { graph = graph, point = point };
				}
			}
			return best;
		}

		protected override string DescribeValueAt(GraphData graph, double x)
		{
			if (graph.Tag is IValueResolver resolver)
			{
				int index = FindNearestIndex(graph.Points, x);
				if (index >= 0)
				{
					var value = resolver.LookupValue(graph.Points.Points[index]);
					if (value != null)
						return value.ToString();
				}
			}
			return base.DescribeValueAt(graph, x);
		}
	}
}
