using System;
using System.Collections.Generic;
using System.Threading;
using VisualGDB;
using VisualGDB.Add_In.Tool_Windows.WPF;
using VisualGDB.WPF.Wizards.PathRepair;
using VisualGDBProjectHelpers;

/// <summary>
/// The parts of the session that the GDB session window goes through: the log of the commands
/// typed there, the window's console that diagnostic lines go to, stepping over interrupts, the
/// source mapping edited there, the path-mapping diagnosis of unresolved breakpoints and the
/// device reset.
/// </summary>
public partial class DebugSession
{
	/// <summary>
	/// The commands the user typed into the session window, in order, with gdb's answers.
	/// </summary>
	public class UserCommandLog
	{
		public class Entry
		{
			public string Command;
			public MiResponse Response;
		}

		readonly List<Entry> entries = new List<Entry>();

		/// <summary>
		/// Raised after each user command has run.
		/// </summary>
		public event Action<string, MiResponse> AfterCommandExecuted;

		public Entry[] Entries
		{
			get { lock (entries) return entries.ToArray(); }
		}

		public void InvokeAfterCommandExecuted(string command, MiResponse response)
		{
			lock (entries)
				entries.Add(new Entry { Command = command, Response = response });
			AfterCommandExecuted?.Invoke(command, response);
		}
	}

	/// <summary>
	/// Where the session's own diagnostic lines go: the console of the session window once it
	/// shows this session; lines written before that are kept and shown when it is set.
	/// </summary>
	public class DiagnosticOutputSink
	{
		readonly List<string> pending = new List<string>();
		ConsoleView target;

		public ConsoleView Target
		{
			get { return target; }
			set
			{
				string[] lines;
				lock (pending)
				{
					target = value;
					if (value == null)
						return;
					lines = pending.ToArray();
					pending.Clear();
				}
				foreach (var line in lines)
					Write(value, line);
			}
		}

		public void WriteLine(string line)
		{
			ConsoleView view;
			lock (pending)
			{
				view = target;
				if (view == null)
				{
					pending.Add(line);
					return;
				}
			}
			Write(view, line);
		}

		static void Write(ConsoleView view, string line)
		{
			view.AppendLineFromWorkerThread(TokenKind.Comment, ToggleState.Off, line, line, true, DateTime.Now);
		}
	}

	public readonly UserCommandLog CommandLog = new UserCommandLog();
	public readonly DiagnosticOutputSink DiagnosticOutput = new DiagnosticOutputSink();

	/// <summary>
	/// Raised when stepping over interrupts is switched on or off, or becomes available with the
	/// backend.
	/// </summary>
	public event EventHandler OnEnableMemoryDisassemblyChanged;

	bool stepOverInterrupts = true;

	/// <summary>
	/// Whether steps run with the target's interrupts held off; only backends with a step
	/// context can do it (see StepTracker).
	/// </summary>
	public bool SupportsStepOverInterrupts
	{
		get { return stepOverInterrupts && controller?.StepContext != null; }
		set
		{
			if (stepOverInterrupts == value)
				return;
			stepOverInterrupts = value;
			OnEnableMemoryDisassemblyChanged?.Invoke(this, EventArgs.Empty);
		}
	}

	/// <summary>
	/// Hands the backend a new source directory mapping; an extra entry, when given, goes first.
	/// </summary>
	public void SetSourceMapping(SourceDirMapping mapping, SourceDirMappingEntry extraEntry)
	{
		if (mapping == null)
			return;
		if (extraEntry != null)
		{
			if (mapping.Directories == null)
				mapping.Directories = new List<SourceDirMappingEntry>();
			mapping.Directories.Insert(0, extraEntry);
		}
		deployer?.MapSourceDirectory(mapping);
	}

	/// <summary>
	/// Reads the breakpoint table and runs the path repair wizard over the breakpoints gdb could
	/// not resolve; with a local file given, only the mapping of that file is asked for.
	/// </summary>
	public void DiagnoseBreakpoints(string specificLocalFile)
	{
		var gdb = Debugger;
		if (gdb == null)
			return;
		gdb.Options.RefreshBreakpoints(out var breakpoints);
		int unresolved = 0;
		foreach (var bp in breakpoints)
			if (!bp.HasLocations)
				unresolved++;
		DiagnosticOutput.WriteLine(string.Format("{0} of {1} breakpoints have no location in the program", unresolved, breakpoints.Count));
		var mapping = PathRepairWizard.Run(this, breakpoints, specificLocalFile);
		if (mapping != null && SourceMapper != null)
			SourceMapper.directoryMapping = mapping;
	}

	/// <summary>
	/// Has the backend reset the device on a worker thread, with the target stopped meanwhile;
	/// errors are shown on the GUI thread.
	/// </summary>
	public void ResetDeviceFromGUIThreadAsync()
	{
		var backend = controller;
		if (backend == null)
			return;
		new Thread(() =>
		{
			try
			{
				DiagnosticOutput.WriteLine("Resetting the device...");
				using (Debugger?.RequestStopLease(false))
					backend.Reset();
			}
			catch (Exception ex)
			{
				HostHelpers.TryBeginInvoke(() => MessageDialogs.ReportUnhandled(ex, true), false);
			}
		}).Start();
	}
}
