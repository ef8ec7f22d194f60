using System;

/// <summary>
/// A trace session that is being run live, so its tracepoints are still being configured and its
/// state changes while it runs (for instance, its symbols load after it started); listeners are
/// told through Updated.
/// </summary>
public interface ITraceViewer
{
	event EventHandler<SessionEventArgs> Updated;
}
