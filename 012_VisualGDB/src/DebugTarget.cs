using System;
using VisualGDB;

/// <summary>
/// The project context a debug session works in (high-level sessions such as CMake script
/// debugging and software tracing get it from the launcher, and the tool windows that follow the
/// session are handed it): the launch's project settings over the host's connections, with the
/// debugger setup the launch options select.
/// </summary>
internal class DebugTarget : ProjectContext4
{
	/// <summary>The options the session was launched with.</summary>
	public readonly GDBSessionLaunchOptions LaunchOptions;

	/// <summary>
	/// With reuseConnections the context keeps the connections of an earlier context of the project
	/// instead of opening its own.
	/// </summary>
	public DebugTarget(VisualGDBProjectSettings2 settings, ConnectionFactory connectionFactory, GDBSessionLaunchOptions launchOptions, IBuildOutputSink outputSink, bool reuseConnections)
		: base(settings, connectionFactory, outputSink, reuseConnections ? ConstructionFlags.Removed : ConstructionFlags.None, DeploymentStage.c, launchOptions?.ProjectInfo, SelectDebuggerSetup(settings, launchOptions))
	{
		LaunchOptions = launchOptions;
	}

	/// <summary>The backend's device session of the debug session (see GdbSessionAdapter.ActiveDevice); null when there is none.</summary>
	public ITracingSession Device { get; internal set; }

	/// <summary>
	/// True for sessions that look at a program rather than run it to its breakpoints: an attach, a
	/// core dump, or a high-level (CMake, trace) session. The engine does not warn when such a
	/// session ends with no breakpoint hit.
	/// </summary>
	public bool IsInspectionSession => LaunchOptions != null && (LaunchOptions.EmbeddedAttach || LaunchOptions.DebuggedDumpFile != null || LaunchOptions.HighLevelParameters != null);

	/// <summary>What the session run by RunStandalone() has done so far (its handler and log).</summary>
	public readonly BackgroundSessionState StandaloneState = new BackgroundSessionState();

	/// <summary>
	/// Runs the launch's gdb session here, outside the IDE debugger, and returns once the program
	/// exits or gdb ends; the handler follows the session and logs into StandaloneState.
	/// </summary>
	public void RunStandalone(BackgroundSessionHandler handler)
	{
		using (var session = new GdbSessionAdapter(LaunchOptions, ProjectSettings2))
		{
			handler.Attach(session, StandaloneState);
			session.Start();
			handler.WaitForEnd();
		}
	}

	/// <summary>
	/// The alternate debugger setup the launch options pick by index; a negative index (or no
	/// options) keeps the project's main setup, an index past the list throws.
	/// </summary>
	static AlternateDebuggerSetup SelectDebuggerSetup(VisualGDBProjectSettings2 settings, GDBSessionLaunchOptions options)
	{
		if (options == null || options.DebuggerSetupIndex < 0)
			return null;
		if (settings?.DebuggerSetups == null || options.DebuggerSetupIndex >= settings.DebuggerSetups.Length)
			throw new Exception("Debugger setup #" + options.DebuggerSetupIndex + " does not exist");
		return settings.DebuggerSetups[options.DebuggerSetupIndex];
	}
}
