using System.Collections.Generic;
using System.Linq;

/// <summary>
/// What a step through recorded trace events should visit: every event in the order it was
/// recorded (TimeNavigationTarget), or only the events of chosen tracepoints
/// (TracepointNavigationTarget).
/// </summary>
public abstract class TraceTargetBase
{
	/// <summary>
	/// Steps through every event in serial (time) order, whichever tracepoint recorded it.
	/// </summary>
	public sealed class TimeNavigationTarget : TraceTargetBase
	{
		public override string ToString() => "All events";
	}

	/// <summary>
	/// Steps only through the events of the given tracepoints.
	/// </summary>
	public sealed class TracepointNavigationTarget : TraceTargetBase
	{
		public readonly ITracepointInfo2[] Tracepoints;

		public TracepointNavigationTarget(IEnumerable<ITracepointInfo2> tracepoints)
		{
			Tracepoints = tracepoints?.Where(t => t != null).ToArray() ?? new ITracepointInfo2[0];
		}

		public override string ToString() => string.Join(", ", Tracepoints.Select(t => t.Label));
	}
}
