using System;
using ZalmeZa.Commands;

/// <summary>
/// A tool that runs the debugged Linux program under analysis (Valgrind, the profiler) instead of
/// a plain gdbserver. The debug session asks it for the command that launches the program, lets
/// it connect gdb to the program, and lets it read what it needs once gdb is set up; it is
/// disposed with the session.
/// </summary>
internal interface Analyzer : IDisposable
{
	/// <summary>The command that starts <paramref name="program"/> under the tool on <paramref name="host"/>, with its arguments, working directory and environment.</summary>
	CommandLineAction CreateVgdbCommand(RemoteHostSettings host, string program, string arguments, string workingDirectory, ModifiedEnvirionment environment, ProjectContext4 context);

	/// <summary>Connects gdb to the program running under the tool, in place of starting it.</summary>
	void ConfigureGdbTarget(DebuggerSession gdb, ProjectContext4 context);

	/// <summary>Runs after gdb's startup commands, when the target can be queried.</summary>
	void ReadTargetInfo(DebuggerSession gdb, ProjectContext4 context);
}
