using System;
using System.Threading;
using VisualGDB;

/// <summary>
/// The constructors and statics the package's session classes build on: a session whose adapter
/// is made around it, and the project settings of a launch.
/// </summary>
public partial class DebugSession
{
	/// <summary>
	/// Makes a session and then its adapter, which gets the new session (see GdbSessionAdapter).
	/// </summary>
	protected DebugSession(GDBSessionLaunchOptions options, VisualGDBProjectSettings2 project, Func<DebugSession, GdbSessionAdapter> makeHost)
		: this(options, null, project)
	{
		host = makeHost(this);
	}

	/// <summary>
	/// A session object with no launch behind it, for helpers that drive an already prepared
	/// project context themselves (the embedded gdb stub helper).
	/// </summary>
	protected DebugSession()
	{
	}

	/// <summary>
	/// The project settings of a launch: those the engine made itself for attach and test host
	/// sessions, otherwise the ones the launch options name (see Create).
	/// </summary>
	public static VisualGDBProjectSettings2 GetProjectSettings(GDBSessionLaunchOptions options)
	{
		if (options is GdbLaunchOptions prepared && prepared.CookedSettings != null)
			return prepared.CookedSettings;
		return Create(options);
	}

	SessionDebugState ideState;
	DebugTarget target;

	/// <summary>The IDE-side state of this session (operations running on it, a pending instruction step).</summary>
	public SessionDebugState GetState()
	{
		if (ideState == null)
			Interlocked.CompareExchange(ref ideState, new SessionDebugState(this), null);
		return ideState;
	}

	/// <summary>The gdb session the tool windows attach to; null until gdb is started.</summary>
	public DebuggerSession GetSessionSettings()
	{
		return Debugger;
	}

	/// <summary>The project settings this session was started with.</summary>
	public VisualGDBProjectSettings2 GetProjectSettings()
	{
		return settings;
	}

	/// <summary>
	/// The project context the tool windows are handed for this session, made on first use from
	/// the session's settings and launch options, over the connections the session already has.
	/// </summary>
	internal DebugTarget Target
	{
		get
		{
			if (target == null)
				target = new DebugTarget(settings, HostHelpers.AppServices.HostConnectionFactory, LaunchOptions, null, true);
			// The device session exists once gdb has started, so it is taken again on each use.
			target.Device = host?.ActiveDevice;
			return target;
		}
	}

	/// <summary>
	/// The debugged program as the IDE's process object reports it: the project's executable
	/// path; the pid is 0 (not known) as gdb does not report its adapter's process id here.
	/// </summary>
	public ProgramInfo s1_2()
	{
		return new ProgramInfo(Project?.ExecutablePath, 0);
	}

	SessionMemoryAccessor memoryAccessor;

	/// <summary>The session's memory as the advanced memory windows use it; one accessor per session.</summary>
	internal GalleRio.IBackgroundMemoryAccessorEx GetMemoryAccessor()
	{
		lock (this)
		{
			if (memoryAccessor == null)
				memoryAccessor = new SessionMemoryAccessor(this);
			return memoryAccessor;
		}
	}
}
