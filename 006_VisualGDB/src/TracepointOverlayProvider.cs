/*
 * Draws a colored marker and a label over each source line that holds a stored tracepoint, and
 * keeps them current while they stay in the editor. Tracepoints are grouped by file and sorted by
 * line, so each per-line request from the editor is a binary search, and each match creates an
 * overlay remembered by file and line. A dispatcher timer, created lazily on the thread of the
 * first request, refreshes the attached overlays, drops those whose adornment was removed, and
 * stops itself once none remain. Each overlay colors itself by selection state or by the age of
 * its tracepoint's last event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using MeldeTia.Tools;
using VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.Annotations;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.TraceFiles;
using VisualGDBExtensibility;

public class TracepointOverlayProvider : AdornmentProviderBase
{
	/// <summary>
	/// Maps a file name to that file's tracepoints sorted by line; lookups ignore case.
	/// </summary>
	Dictionary<string, IStoredPhysicalTracepoint[]> m_TracepointsPerFile;

	public const int RefreshIntervalMs = 50;

	public const int MaxVisibleLabels = 4;

	Dispatcher m_Dispatcher;
	DispatcherTimer m_AnnotationUpdateTimer;
	TraceEditorContext m_EditorContext;

	int m_CurrentUpdateTick;

	/// <summary>
	/// Falls back to zero when no timeframe is selected.
	/// </summary>
	public int CurrentTimeframe => m_EditorContext.SelectedTimeframe?.Value ?? 0;

	Dictionary<FileAndLine, TracepointOverlay> m_AnnotationByFileAndLine = new Dictionary<FileAndLine, TracepointOverlay>();

	public TracepointOverlayProvider(ITracepointInfo2[] tracepoints, TraceEditorContext editorContext)
	{
		m_EditorContext = editorContext;
		LoadTracepoints(tracepoints);
	}

	public override void Dispose()
	{
		base.Dispose();

		if (m_AnnotationUpdateTimer != null)
			m_AnnotationUpdateTimer.IsEnabled = false;
	}

	public override DisplayMode GetMode(string fileName)
	{
		return DisplayMode.Default;
	}

	public override OverLineAdornment GetOverLineAdornmentForFirstMatchingLine(string fileName, int lineNumber, int styleID)
	{
		// The timer is bound to the dispatcher of the thread that requests adornments, the same
		// thread that creates the overlays' controls below.
		if(m_Dispatcher == null)
		{
			m_Dispatcher = Dispatcher.CurrentDispatcher;
			m_AnnotationUpdateTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(RefreshIntervalMs), DispatcherPriority.ContextIdle, UpdateAnnotationState, m_Dispatcher);
		}

		if(m_TracepointsPerFile != null)
		{
			if(m_TracepointsPerFile.TryGetValue(fileName ?? "", out var tpsInFile))
			{
				// Only an exact line match yields an adornment; a negative index or a lower bound
				// on a later line falls through to null.
				int idx = DataExtensions.BinarySearchForLowerBound(tpsInFile, lineNumber, (tp, line) => tp.SourceLocation.Line.CompareTo(line));
				if(idx >= 0)
				{
					var tp = tpsInFile[idx];
					if(tp.SourceLocation.Line == lineNumber)
					{
						// A new overlay replaces any earlier one for this location, and the timer
						// is re-enabled because it turns itself off when the map empties.
						var annotation = m_AnnotationByFileAndLine[tp.SourceLocation] = new TracepointOverlay(this, tp);
						if (!m_AnnotationUpdateTimer.IsEnabled)
							m_AnnotationUpdateTimer.IsEnabled = true;
						return annotation.CreateAdornment();
					}
				}
			}
		}

		return null;
	}

	/// <summary>
	/// Repaints every attached marker at once (after the tracepoints were loaded again), rather than
	/// waiting for the next timer tick.
	/// </summary>
	void UpdateColors()
	{
		foreach (var overlay in m_AnnotationByFileAndLine.Values.ToArray())
		{
			if (!overlay.IsDetached)
				overlay.Refresh(m_CurrentUpdateTick, true);
		}
	}

	/// <summary>
	/// The map is copied before iterating so detached overlays can be removed along the way; a
	/// failing overlay is logged and the others still refresh.
	/// </summary>
	void UpdateAnnotationState(object sender, EventArgs e)
	{
		try
		{
			m_CurrentUpdateTick++;
			foreach (var entry in m_AnnotationByFileAndLine.ToArray())
			{
				if (entry.Value.IsDetached)
					m_AnnotationByFileAndLine.Remove(entry.Key);
				else
				{
					try
					{
						entry.Value.Refresh(m_CurrentUpdateTick);
					}
					catch(Exception ex)
					{
						Logger.Instance.LogError(ex, "failed to update " + entry.Value.ToString());
					}
				}
			}

			if (m_AnnotationByFileAndLine.Count == 0)
				m_AnnotationUpdateTimer.IsEnabled = false;
		}
		catch(Exception ex)
		{
			Logger.Instance.LogError(ex, "failed to update tracepoint state overlays");
		}
	}

	public void LoadTracepoints(ITracepointInfo2[] tracepoints)
	{
		// Tracepoints without a file are dropped; grouping is case-sensitive, but the dictionary
		// ignores case, so names differing only in case collide on one key.
		m_TracepointsPerFile = tracepoints.EnsureNotNull().SelectMany(tp => tp.StoredTracepoints)
			.GroupBy(tp => tp.SourceLocation.File ?? "")
			.Where(g => g.Key != "")
			.ToOverridingDictionary(g => g.Key, g => g.OrderBy(tp => tp.SourceLocation.Line).ToArray(), StringComparer.InvariantCultureIgnoreCase);
		UpdateColors();
	}

	class TracepointOverlay
	{
		readonly IStoredPhysicalTracepoint m_Tracepoint;
		readonly TracepointOverlayProvider m_Owner;
		readonly TracepointAnnotationLabel m_Label;
		bool m_IsSelected;

		bool m_IsDetached;

		public TracepointOverlay(TracepointOverlayProvider owner, IStoredPhysicalTracepoint tracepoint)
		{
			m_Tracepoint = tracepoint;
			m_Owner = owner;
			m_Label = new TracepointAnnotationLabel(owner.m_EditorContext.Viewer, tracepoint?.LogicalTracepoint);
			if(owner.m_EditorContext.Viewer.Navigator != null)
			{
				owner.m_EditorContext.Viewer.Navigator.SelectedEventsChanged += Navigator_SelectedEventsChanged;
				// Called once directly so the selection state is set before any change event
				// arrives.
				Navigator_SelectedEventsChanged(null, new EventSelectionEventArgs(owner.m_EditorContext.Viewer.Navigator.SelectedEvents, LogLevel3.None));
			}
		}

		private void Navigator_SelectedEventsChanged(object sender, EventSelectionEventArgs e)
		{
			// Selected when the selected event belongs to the same logical tracepoint; a change
			// repaints immediately with tick 0.
			var currentFlag = e.SelectedEvent?.Tracepoint?.LogicalTracepoint == m_Tracepoint?.LogicalTracepoint;
			if(currentFlag != m_IsSelected)
			{
				m_IsSelected = currentFlag;
				Refresh(0, true);
			}
		}

		public bool IsDetached
		{
			get { return m_IsDetached; }

			private set { m_IsDetached = value; }
		}

		public OverLineAdornment CreateAdornment()
		{
			return new OverLineAdornment { OverLineControl = m_Rectangle, SourceLineControl = m_Label, RemovedCallback = new ElementClickHandler(OnAdornmentDestroyed) };
		}

		void OnAdornmentDestroyed(UIElement element, bool wasVisuallyRemoved)
		{
			IsDetached = true;
			if (m_Owner.m_EditorContext.Viewer.Navigator != null)
				m_Owner.m_EditorContext.Viewer.Navigator.SelectedEventsChanged -= Navigator_SelectedEventsChanged;
		}

		readonly Rectangle m_Rectangle = new Rectangle();

		/// <summary>
		/// Selected overlays use the fixed selection color; otherwise the color is muted by the
		/// last event time and the timeframe divided by 1000, with DateTime.MinValue standing in
		/// for a missing time. A new brush is created only when the color changes.
		/// </summary>
		public void Refresh(int updateTick, bool force = false)
		{
			Color color;
			if (m_IsSelected)
				color = ColorPalette.ColorForSelectedTracepoint;
			else
				color = AgeColorCalculator.MuteColor(m_Tracepoint?.LogicalTracepoint?.LiveTracepoint?.LastEventTime ?? DateTime.MinValue, m_Owner.CurrentTimeframe / 1000.0);

			if ((m_Rectangle.Fill as SolidColorBrush)?.Color != color)
				m_Rectangle.Fill = new SolidColorBrush(color);

			m_Label?.HandlePeriodicUpdates(updateTick, force);
		}

		public override string ToString()
		{
			return m_Tracepoint?.LogicalTracepoint?.Label ?? "(unknown tracepoint)";
		}
	}
}
