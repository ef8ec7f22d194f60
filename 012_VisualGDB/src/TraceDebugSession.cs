using System;
using VisualGDB;

/// <summary>
/// A high-level session that only collects a trace: no gdb runs under it; it keeps the project
/// context the launcher made for it, with the trace parameters, until the session ends.
/// </summary>
internal class TraceDebugSession : DebugSession, IDisposable
{
	readonly DebugTarget _context;

	public TraceDebugSession(DebugTarget context, GDBSessionLaunchOptions.TraceDebugParameters parameters)
	{
		_context = context ?? throw new ArgumentNullException(nameof(context));
		Parameters = parameters ?? throw new ArgumentNullException(nameof(parameters));
	}

	/// <summary>The project context the trace is collected in.</summary>
	public DebugTarget Context => _context;

	/// <summary>The trace settings of the launch.</summary>
	public GDBSessionLaunchOptions.TraceDebugParameters Parameters { get; }

	/// <summary>Ends the session and then disposes the project context it owned.</summary>
	public new void Dispose()
	{
		base.Dispose();
		_context.Dispose();
	}
}
