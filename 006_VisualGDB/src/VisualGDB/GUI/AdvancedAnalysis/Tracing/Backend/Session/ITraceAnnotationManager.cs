/*
 * Change-notifying settings for trace annotations: highlighting existing tracepoints, showing new
 * ones, suspending annotations, and choosing one of the available timeframes.
 */
using System.ComponentModel;
using VisualGDB.Add_In.Tool_Windows.WPF;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session
{
	public interface ITraceAnnotationManager: INotifyPropertyChanged
	{
		bool HighlightExistingTracepoints { get; set; }
		bool ShowNewTracepointAnnotations { get; set; }

		TimeframeItem[] Timeframes { get; }
		TimeframeItem SelectedTimeframe { get; set; }
		bool SuspendAnnotations { get; set; }
	}
}
