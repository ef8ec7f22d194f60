using System;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session;

/// <summary>
/// View state of a trace session's windows that is saved with the session's filters: the
/// favorites, viewer choices, tracepoint names and folders of TraceViewState, and a notice when
/// the data view state is replaced.
/// </summary>
public abstract class TraceViewBase : TraceViewState
{
	public event EventHandler DataViewStateChanged;

	protected virtual void OnDataViewStateChanged()
	{
		DataViewStateChanged?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// Only a changed state is saved.
	/// </summary>
	protected bool CanSaveSessionFilters => IsDirty;

	/// <summary>
	/// Takes the saved filters without raising any change notice.
	/// </summary>
	protected void ImportSessionFiltersSilently(TraceViewingPreferences preferences)
	{
		if (preferences != null)
			LoadFrom(preferences);
	}

	protected void ExportSessionFilters(TraceViewingPreferences preferences)
	{
		SaveTo(preferences);
	}
}
