using System;
using MeldeTia.Tools;

/// <summary>
/// One gdb debug session as its adapter sees it: the running debugger, the startup hooks that
/// run when gdb is up and when the target first stops, and the symbol and address helpers that
/// go through the debugger. The parts that need the launch options and the project backend are
/// in DebugSession.Backend.cs.
/// </summary>
public partial class DebugSession : IDisposable
{
	/// <summary>
	/// Thrown where a step cannot go on because gdb itself has exited.
	/// </summary>
	public class GdbExitedException : Exception
	{
		public GdbExitedException()
			: base("GDB has exited unexpectedly")
		{
		}
	}

	static readonly NameDemangler demangler = NameDemangler.Create();

	/// <summary>
	/// The gdb session; null until gdb is started.
	/// </summary>
	public DebuggerSession Debugger { get; protected set; }

	/// <summary>
	/// Runs once gdb is up, before the target is started; it may set StartupContinuation.
	/// </summary>
	public Action<DebugSession> StartupHandler;

	/// <summary>
	/// Set by the startup handler when the target is to be started by it rather than in the
	/// usual way.
	/// </summary>
	public Action<GdbSession> StartupContinuation;

	/// <summary>
	/// A resume command that replaces the next plain continue; the adapter takes and clears it.
	/// </summary>
	public string PendingResumeCommand;

	public bool InferiorStarted;
	public bool TerminatedByUser;

	public int FrameQueryCount;
	public bool FramesQueried;
	public bool FramePropertiesQueried;

	/// <summary>
	/// A mangled name in readable form; the name as it is when it is no mangled name or the
	/// demangler is not there, null when demangling fails.
	/// </summary>
	public string Demangle(string name)
	{
		if (demangler == null)
			return name;
		return demangler.Demangle(name);
	}

	public string FormatAddress(ulong address, int width)
	{
		var gdb = Debugger;
		if (gdb == null)
			return string.Format("0x{0:x" + width + "}", address);
		return gdb.FormatAddress(address, width);
	}

	/// <summary>
	/// Adds the symbols of the given file to the running gdb.
	/// </summary>
	public void LoadSymbolFile(string path)
	{
		var gdb = Debugger;
		if (gdb == null)
			throw new Exception("GDB Session is not started");
		var response = gdb.ExecuteCliCommand("add-symbol-file {0}", PathHelper.EscapeSpaces(path.Replace('\\', '/')));
		if (response == null || !response.Succeeded)
		{
			var error = response?.ErrorLines?.Count > 0 ? string.Join("\n", response.ErrorLines) : null;
			throw new Exception(error ?? ("Failed to load symbols from " + path));
		}
	}

	/// <summary>
	/// Has gdb write a core dump of the target to the given file.
	/// </summary>
	public void WriteDump(string fileName)
	{
		var gdb = Debugger;
		if (gdb == null)
			throw new Exception("GDB Session is not started");
		using (gdb.RequestStopLease(false))
		{
			var response = gdb.ExecuteCliCommand("generate-core-file {0}", PathHelper.EscapeSpaces(fileName.Replace('\\', '/')));
			if (response == null || !response.Succeeded)
			{
				var error = response?.ErrorLines?.Count > 0 ? string.Join("\n", response.ErrorLines) : null;
				throw new Exception(error ?? ("Failed to write " + fileName));
			}
		}
	}

	/// <summary>
	/// The target stopped at its entry point, so the inferior runs from now on.
	/// </summary>
	public void OnStoppedAtEntryPoint()
	{
		InferiorStarted = true;
	}

	/// <summary>
	/// Reloads shared library symbols and reads the breakpoint table again.
	/// </summary>
	public void RefreshState()
	{
		var gdb = Debugger;
		if (gdb == null || gdb.HasGdbExited)
			return;
		gdb.Options.RefreshBreakpoints(out _);
	}

	/// <summary>
	/// Ends the session in gdb: the exit action of the settings runs and gdb exits.
	/// </summary>
	public void Terminate()
	{
		var gdb = Debugger;
		if (gdb == null || gdb.HasGdbExited)
			return;
		gdb.Shutdown();
	}

	partial void OnDisposing();

	public void Dispose()
	{
		OnDisposing();
		var gdb = Debugger;
		if (gdb == null)
			return;
		Debugger = null;
		gdb.Dispose();
	}
}
