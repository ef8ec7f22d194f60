using System;
using VisualGDB;

/// <summary>
/// The package's side of a gdb debug session: a DebugSession made from the launch options and
/// project settings and run by its own adapter, with the flags the IDE windows keep for it.
/// </summary>
partial class GdbDebugSession : DebugSession
{
	/// <summary>
	/// Makes the session for a launch; as in GdbSessionAdapter's constructor, the adapter that
	/// runs gdb is made around this session.
	/// </summary>
	public GdbDebugSession(GDBSessionLaunchOptions options, VisualGDBProjectSettings2 settings)
		: base(options, settings, s => new GdbSessionAdapter(options, settings, s))
	{
	}

	/// <summary>The session as the IDE-side windows read its launch and project data.</summary>
	public DebugSession SessionOptions => this;

	/// <summary>Set once a memory window has been shown for this session.</summary>
	public bool MemoryWindowShown;
}
