using System.ComponentModel;
using VisualGDB.Add_In.Tool_Windows.WPF;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session;

/// <summary>
/// What the source editors show of a trace being viewed: the viewing session, the time frames
/// the tracepoint markers can be colored by and the chosen one, and whether existing and new
/// tracepoints are annotated.
/// </summary>
public class TraceEditorContext : ITraceAnnotationManager
{
	bool _HighlightExistingTracepoints = true;
	bool _ShowNewTracepointAnnotations = true;
	bool _SuspendAnnotations;
	TimeframeItem _SelectedTimeframe;

	public readonly ITraceViewingSession Viewer;

	public TraceEditorContext(ITraceViewingSession viewer, TimeframeItem[] timeframes)
	{
		Viewer = viewer;
		Timeframes = timeframes ?? new TimeframeItem[0];
		_SelectedTimeframe = Timeframes.Length > 0 ? Timeframes[0] : null;
	}

	public event PropertyChangedEventHandler PropertyChanged;

	void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

	public TimeframeItem[] Timeframes { get; }

	public TimeframeItem SelectedTimeframe
	{
		get => _SelectedTimeframe;
		set
		{
			_SelectedTimeframe = value;
			OnPropertyChanged(nameof(SelectedTimeframe));
		}
	}

	public bool HighlightExistingTracepoints
	{
		get => _HighlightExistingTracepoints;
		set
		{
			_HighlightExistingTracepoints = value;
			OnPropertyChanged(nameof(HighlightExistingTracepoints));
		}
	}

	public bool ShowNewTracepointAnnotations
	{
		get => _ShowNewTracepointAnnotations;
		set
		{
			_ShowNewTracepointAnnotations = value;
			OnPropertyChanged(nameof(ShowNewTracepointAnnotations));
		}
	}

	public bool SuspendAnnotations
	{
		get => _SuspendAnnotations;
		set
		{
			_SuspendAnnotations = value;
			OnPropertyChanged(nameof(SuspendAnnotations));
		}
	}
}
