/*
 * Controls the plotting of scalar live watch values. Starting a plot for a node returns a
 * disposable handle; the remaining members are chart and display options such as bands, legend,
 * zero axis, independent scaling and row height.
 */
using System.Windows;
using VisualGDBExtensibility.LiveWatch;

namespace VisualGDB.GUI.AdvancedAnalysis.LiveWatch
{
	public interface IPlottingController
	{
		IScalarVariableGraphHandle StartPlottingVariable(IScalarLiveWatchNode node, object associatedView);

		ChartSource Viewer { get; }
		ICheckableFunction[] RangeFunctions { get; }
		bool HasNoGraphs { get; }
		bool ShowGraphArea { get; set; }
		bool ScaleIndependently { get; set; }
		bool ShowGraphsInSeparateBands { get; set; }
		bool AlwaysShowZero { get; set; }
		bool SuspendGraphUpdating { get; set; }
		bool CanZoomOut { get; }
		bool ShowLegend { get; set; }
		GridLength GraphRowHeight { get; set; }
	}
}
