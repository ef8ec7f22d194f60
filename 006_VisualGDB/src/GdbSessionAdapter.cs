/*
 * Adapts a GDB-backed DebugSession to the host's debugger interfaces. It creates or wraps the
 * session, subscribes to the DebuggerSession's events in Attach, and re-raises them as its own
 * stop, breakpoint, thread and target-state events. It forwards stepping, memory, symbol, module,
 * thread and breakpoint requests to the running debugger. When a quick-debug preset asks for
 * interactive startup or has saved startup commands, GDB output is buffered in startupLines until
 * RunInteractiveStartup replays it into a startup window and clears the buffer. Nested classes
 * wrap modules, stack frames, breakpoints and breakpoint locations around the session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Threading;
using MeldeTia.Tools;
using VisualGDB;
using VisualGDB.Add_In;
using VisualGDB.Backend;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.Common_GUI.WPF.QuickDebug;
using VisualGDB.GUI.WPF;
using static VisualGDB.VisualGDBSettings;
using VisualGDBExtensibility;
using VisualGDBProjectHelpers;

public class GdbSessionAdapter : IDebugSession2, IDisposable, IProjectSource, IBreakpointHost, IAddressMapper, IDeviceSession2
{
	/// <summary>
	/// One buffered GDB output line captured before interactive startup runs; it is replayed into
	/// the startup window with its original origin, kind and timestamp.
	/// </summary>
	public class StartupLine
	{
		public ToggleState Origin;
		public TokenKind Kind;
		public string Text;
		public DateTime Timestamp;
	}

	public readonly DebugSession Session;
	/// <summary>
	/// Set in the constructor when the "AlwaysCreateGDBLogs" settings value is a nonzero int;
	/// Attach then creates a log file even if the project settings don't ask for one.
	/// </summary>
	readonly bool alwaysCreateLogs;
	VisualGDBProjectSettings2 projectSettings;
	/// <summary>
	/// Non-null only while startup is pending: the constructor creates it when a preset needs it,
	/// RecordStartupLine fills it, and RunInteractiveStartup sets it back to null in a finally
	/// block, even on cancel or failure.
	/// </summary>
	public List<StartupLine> startupLines;
	/// <summary>
	/// While this is above zero, OnWaitCheck returns at once and no timeout handling happens.
	/// </summary>
	int timeoutSuppressionCount;
	/// <summary>
	/// Starts at 0 and is swapped to 1 with Interlocked in Dispose, so the teardown runs once even
	/// when Dispose is called repeatedly or concurrently.
	/// </summary>
	int disposed;
	public bool requiresStartup;
	/// <summary>
	/// Together with lastMissingMapping, this is a one-entry cache for ExpandPath: the last path
	/// asked about and the result it produced, so a repeated query for the same file doesn't open
	/// the window again.
	/// </summary>
	string lastMissingFile;
	string lastMissingMapping;
	/// <summary>
	/// Path prefixes the user chose to ignore in the missing-file window; any later path starting
	/// with one of them expands to null.
	/// </summary>
	List<string> ignoredPaths = new List<string>();
	TimedLogWriter gdbLog;

	/// <summary>
	/// Null when there is no session or GDB isn't started; RequiredDebugger throws in that case
	/// instead.
	/// </summary>
	DebuggerSession Debugger { get { return Session?.Debugger; } }
	DebuggerSession RequiredDebugger
	{
		get
		{
			var gdb = Session?.Debugger;
			if (gdb == null)
				throw new Exception("GDB Session is not started");
			return gdb;
		}
	}

	/// <summary>
	/// Checks the debugger flags in a fixed priority order: no debugger, terminated, GDB exited,
	/// target running, otherwise stopped. For example, a debugger whose GDB has exited while
	/// IsTerminated is false reports Exited.
	/// </summary>
	public DebugState Modules
	{
		get
		{
			var gdb = Debugger;
			if (gdb == null)
				return DebugState.NotStarted;
			if (gdb.IsTerminated)
				return DebugState.Terminated;
			if (gdb.HasGdbExited)
				return DebugState.Exited;
			if (gdb.IsTargetRunning)
				return DebugState.Running;
			return DebugState.Stopped;
		}
	}

	ProjectContext4 IProjectSource.Project
	{
		get { return Session?.Project; }
	}

	public IBreakpointHost Breakpoints
	{
		get { return this; }
	}

	public IAddressMapper State
	{
		get { return this; }
	}

	public GdbSessionAdapter(GDBSessionLaunchOptions options, VisualGDBProjectSettings2 project)
		: this(options, project, null)
	{
	}

	/// <summary>
	/// An adapter that runs the given session (one made around it), or a new one when null.
	/// </summary>
	public GdbSessionAdapter(GDBSessionLaunchOptions options, VisualGDBProjectSettings2 project, DebugSession session)
	{
		// The settings read is best-effort: any failure opening the key or reading the value
		// leaves log creation off.
		try
		{
			var key = HostHelpers.OpenSettingsKey(true);
			if (key != null)
			{
				var v = key.GetValue("AlwaysCreateGDBLogs");
				if (v is int && (int)v != 0)
					alwaysCreateLogs = true;
			}
		}
		catch
		{
		}

		// A passed-in session is used as is; otherwise a new DebugSession is built with this
		// adapter and the given project.
		Session = session ?? new DebugSession(options, this, project);
		// The buffer must exist before Attach runs, because Attach subscribes RecordStartupLine
		// only when startupLines is non-null.
		if (options?.QuickDebugPreset?.InteractiveStartup == true || options?.QuickDebugPreset?.SavedStartupCommands != null)
		{
			startupLines = new List<StartupLine>();
			Session.StartupHandler = ScheduleInteractiveStartup;
		}
	}

	public void SetProjectSettings(VisualGDBProjectSettings2 project)
	{
		projectSettings = project;
	}

	public event Action<DebuggerSession> Initialized;
	public event EventHandler<StopEventArgs> Stopped;
	public event EventHandler<TargetStateEventArgs> ModuleLoaded;
	public event EventHandler<BreakpointsChangedEventArgs> ThreadChanged;
	public event EventHandler<ThreadEventArgs> OutputReceived;

	/// <summary>
	/// Subscribes every debugger event this adapter translates, optionally starts a GDB log, then
	/// raises Initialized.
	/// </summary>
	public void Attach(DebugSession session, DebuggerSession gdb)
	{
		if (startupLines != null)
			gdb.OutputReceived += RecordStartupLine;
		gdb.StopReported += OnStopReported;
		gdb.TargetPaused += OnTargetPaused;
		gdb.Options.BreakpointHit += OnBreakpointsChanged;
		gdb.ThreadCreated += OnThreadCreated;
		gdb.ThreadExited += OnThreadExited;
		gdb.WaitCheck += OnWaitCheck;
		gdb.PendingCommandHandled += OnPendingCommand;
		HostHelpers.DefaultContext.SessionObserver?.OnSessionStarted(session, gdb);

		// Debug settings come from the session's project configuration first, and from the
		// settings given to SetProjectSettings otherwise.
		var debugSettings = (session == null ? null : ((ProjectInfo2)session.Project)?.ProjectConfiguration.Debug) ?? projectSettings?.Debug;
		if (alwaysCreateLogs || debugSettings?.AdditionalGDBSettings?.MakeLogFile == true)
		{
			try
			{
				string logFile = null;
				// With no saved project file name, the user picks the log path; cancelling returns
				// early, which also skips Initialized. Otherwise the log sits beside the settings
				// file, e.g. "proj\app.vgdbsettings" gives "proj\app.log". Any exception while
				// creating the log is swallowed, and Initialized is still raised.
				if (projectSettings.SavedFileName == null)
				{
					var sf = new SaveFileDialog { Title = "Save GDB Log As", Filter = "Log files|*.log" };
					if (sf.ShowDialog() == DialogResult.OK)
						logFile = sf.FileName;
					else
						return;
				}
				else
					logFile = Path.ChangeExtension(projectSettings.SavedFileName, ".log");

				var log = new TimedLogWriter(logFile);
				gdb.OutputReceived += log.WriteEntry;
				// The log is closed when the adapter is disposed.
				gdbLog = log;
			}
			catch
			{
			}
		}

		Initialized?.Invoke(gdb);
	}

	/// <summary>
	/// Runs for each GDB output line. It locks the list because RunInteractiveStartup reads it
	/// under the same lock; once the list has been set to null, the handler unsubscribes itself on
	/// its next call.
	/// </summary>
	void RecordStartupLine(GdbSession gdb, ToggleState origin, TokenKind kind, string text, object data, DateTime timestamp)
	{
		if (startupLines != null)
			lock (startupLines)
				startupLines.Add(new StartupLine { Origin = origin, Kind = kind, Text = text, Timestamp = timestamp });
		else
			gdb.OutputReceived -= RecordStartupLine;
	}

	/// <summary>
	/// Runs saved commands first. Each is tried as a shortcut; otherwise a command starting with
	/// '-' is sent as an MI command and anything else as a CLI command.
	/// </summary>
	void RunInteractiveStartup(DebugSession session)
	{
		try
		{
			var args = session.LaunchOptions;
			if (args?.QuickDebugPreset != null)
			{
				if (args.QuickDebugPreset.SavedStartupCommands != null)
				{
					foreach (var cmd in args.QuickDebugPreset.SavedStartupCommands)
					{
						if (!session.Debugger.TryRunShortcut(cmd))
						{
							// For example, "-break-insert main" goes through ExecuteCommand, while
							// "monitor reset" goes through ExecuteCliCommand.
							if (!string.IsNullOrEmpty(cmd) && cmd[0] == '-')
								session.Debugger.ExecuteCommand(cmd, new object[0]);
							else
								session.Debugger.ExecuteCliCommand(cmd, new object[0]);
						}
					}
				}

				// The window is seeded with every buffered line under the lock, so it shows output
				// produced before it opened.
				if (args.QuickDebugPreset.InteractiveStartup)
				{
					var siw = new InteractiveGDBStartupWindow(session);
					lock (startupLines)
					{
						foreach (var line in startupLines)
							siw.HandleStartupLine(line.Origin, line.Kind, line.Text, line.Timestamp);
					}

					// Any dialog result other than true aborts startup with
					// OperationCanceledException; the finally block still clears the buffer.
					if (HostHelpers.ShowWindowDialog(siw) != true)
						throw new OperationCanceledException();

					// The preset is saved only when the window hands back a different command
					// list; the comparison is by reference, not by content.
					var cc = args.QuickDebugPreset.SavedStartupCommands;
					args.QuickDebugPreset.SavedStartupCommands = siw.Controller.CustomCommandsToSave;
					if (args.QuickDebugPreset.SavedStartupCommands != cc)
					{
						args.QuickDebugPreset.FileName = args.PresetFileName;
						args.QuickDebugPreset.Save();
					}

					// ContinueStartup becomes the session's startup continuation after the window
					// closes; without interactive startup, it is set only when at least one saved
					// command exists.
					session.StartupContinuation = ContinueStartup;
				}
				else
				{
					if (args.QuickDebugPreset.SavedStartupCommands?.Length > 0)
						session.StartupContinuation = ContinueStartup;
				}
			}
		}
		finally
		{
			startupLines = null;
		}
	}

	/// <summary>
	/// Returns at once if the target is already running.
	/// </summary>
	void ContinueStartup(GdbSession gdb)
	{
		if (gdb.IsTargetRunning)
			return;
		var c = (DebuggerSession)gdb;
		// If $pc can be evaluated, the target already has a frame, so it is neither run nor
		// continued; its stop is reported as it is.
		if (c.EvaluateExpression("$pc", -1, -1, true) != null)
		{
			c.ReportForcedStop(null);
			return;
		}

		string error;
		// Run is tried first and continue second. When both fail, the target is reported stopped.
		if (!c.Run(out error) && !c.ResumeContinue(out error))
			c.ReportForcedStop(null);
	}

	/// <summary>
	/// Thread creation and exit are both re-raised through OutputReceived as ThreadEventArgs with
	/// the matching kind.
	/// </summary>
	void OnThreadExited(GdbSession gdb, int threadId, string name)
	{
		OutputReceived?.Invoke(this, new ThreadEventArgs(ThreadEventKind.ThreadExited, threadId, name));
	}

	void OnThreadCreated(GdbSession gdb, int threadId, string name)
	{
		OutputReceived?.Invoke(this, new ThreadEventArgs(ThreadEventKind.ThreadCreated, threadId, name));
	}

	/// <summary>
	/// A first, non-deferred call is re-posted to the UI dispatcher with deferred set to true, so
	/// it runs a second time there and takes the lower branch. The scope is copied before posting,
	/// because the caller may dispose the original; the copy is disposed once the deferred call
	/// returns.
	/// </summary>
	void OnBreakpointsChanged(List<DebuggerSession.BreakpointManager.Breakpoint2> breakpoints, CommandScope scope, bool deferred)
	{
		if (!deferred && HostHelpers.DefaultContext?.UiDispatcher != null)
		{
			var deferredScope = scope?.Copy();
			HostHelpers.TryPostToDispatcher(() =>
			{
				using (deferredScope)
					OnBreakpointsChanged(breakpoints, deferredScope, true);
			});
			return;
		}

		// Only breakpoints whose Owner is an IDebugLocation are reported; GdbBreakpoint sets
		// itself as the owner in its constructor.
		var entries = breakpoints.Select(b => new BreakpointsChangedEventArgs.Entry(b.Number, b.Owner as IDebugLocation)).Where(e => e.Breakpoint != null).ToArray();
		// A separate copy of the scope becomes the release action. A handler that sets Handled
		// takes over calling it; otherwise it is released right after the event.
		var releaseScope = scope?.Copy();
		Action release = null;
		if (releaseScope != null)
			release = () => releaseScope.Dispose();

		var args = new BreakpointsChangedEventArgs(entries, release);
		ThreadChanged?.Invoke(this, args);
		if (!args.Handled && release != null)
			release();
	}

	/// <summary>
	/// Raised with false here; the timeout path in OnWaitCheck raises the same event with true
	/// after terminating GDB.
	/// </summary>
	void OnTargetPaused(GdbSession gdb)
	{
		ModuleLoaded?.Invoke(this, new TargetStateEventArgs(false));
	}

	/// <summary>
	/// Tells the step tracker about every stop except a process exit, then maps the GDB stop reason
	/// to a StopReason and raises Stopped.
	/// </summary>
	void OnStopReported(GdbSession gdb, StopRecord record)
	{
		if (record.Reason != GDBController.KnownStopReason.Exited)
			Session?.StepTracker?.OnStopped(record);

		StopReason reason;
		switch (record.Reason)
		{
			case GDBController.KnownStopReason.Exited:
				reason = new StopReason.ProcessExited(record.ThreadId);
				break;
			// While a step tracker exists, an entry-point stop is reported as a plain stop rather
			// than EntryPointReached.
			case GDBController.KnownStopReason.EntryPoint:
				if (Session?.StepTracker != null)
					reason = new StopReason.Stopped(record.ThreadId);
				else
					reason = new StopReason.EntryPointReached(record.ThreadId);
				break;
			case GDBController.KnownStopReason.Breakpoint:
				// The breakpoint number is -1 when the record carries no breakpoint.
				reason = new StopReason.BreakpointHit(record.ThreadId, BreakpointKind.Code, record.Breakpoint?.Number ?? -1, record.Breakpoint?.UserData, GDBController.GDBWorkaroundDatabase.ParseAddr(record.FaultAddress));
				break;
			case GDBController.KnownStopReason.DataBreakpoint:
				reason = new StopReason.BreakpointHit(record.ThreadId, BreakpointKind.Data, record.Breakpoint?.Number ?? -1, record.Breakpoint?.UserData, GDBController.GDBWorkaroundDatabase.ParseAddr(record.FaultAddress));
				break;
			case GDBController.KnownStopReason.SignalReceived:
				reason = new StopReason.ExceptionRaised(record.ThreadId, ExceptionKind.Signal, record.FaultAddress);
				// The signal filter receives the reason by ref and may replace it.
				Session?.SignalFilter?.FilterSignal(record, ref reason);
				break;
			case GDBController.KnownStopReason.StepComplete:
				reason = new StopReason.StepComplete(record.ThreadId);
				break;
			case GDBController.KnownStopReason.Catchpoint:
				reason = new StopReason.ExceptionRaised(record.ThreadId, ExceptionKind.Catchpoint, record.FaultAddress);
				break;
			default:
				reason = new StopReason.Stopped(record.ThreadId);
				break;
		}

		Stopped?.Invoke(this, new StopEventArgs(reason));
	}

	void OnPendingCommand(GdbSession gdb, string command, IOutputChannel channel)
	{
		// Shows a modal MultiLineCommandWindow through the UI-thread invoke; the returned 0 only
		// satisfies the generic signature.
		HostHelpers.InvokeOnUiThread<int>(() =>
		{
			var window = new MultiLineCommandWindow(command, channel);
			HostHelpers.ShowWindowDialog(window);
			return 0;
		}, false);
	}

	/// <summary>
	/// A pending resume command stored on the session is taken and cleared atomically, so it runs
	/// only once; otherwise a plain continue is issued. Error text from either call is ignored.
	/// </summary>
	public void Resume()
	{
		Session?.StepTracker?.OnResume();
		var pendingCommand = Interlocked.Exchange(ref Session.PendingResumeCommand, null);
		string error;
		if (pendingCommand != null)
		{
			RequiredDebugger.ResumeTarget(pendingCommand, false, out error);
			return;
		}
		RequiredDebugger.ResumeContinue(out error);
	}

	/// <summary>
	/// Called repeatedly while a GDB command is outstanding. It does nothing until elapsed reaches
	/// the configured threshold; for example, with a 5000 ms threshold, a call at 3000 ms returns.
	/// </summary>
	void OnWaitCheck(GdbSession gdb, string command, bool isBreakIn, EventWaitHandle completedEvent, TimeSpan elapsed, ref bool handled)
	{
		if (elapsed.TotalMilliseconds < HostHelpers.DefaultContext.AppSettings.Common.Debug.CommandFrozenThresholdMsec || timeoutSuppressionCount > 0)
			return;

		// StartTime is rebuilt as now minus elapsed, so the window shows how long the command has
		// really been running.
		var context = new GDBTimeoutContext { CommandName = command, CompletedEvent = completedEvent, StartTime = DateTime.Now - elapsed, Type = GDBTimeoutType.NormalCommand };
		if (isBreakIn)
		{
			context.Type = GDBTimeoutType.BreakIn;
			context.BreakInWarningContext = Session?.Project?.BreakInWarning;
		}
		else if (command != null)
		{
			bool isDisassembly = false;
			// Disassembly is detected by the MI prefix or a CLI examine with an instruction
			// format: "x/20i $pc" matches the pattern, while "x/20x $sp" does not.
			if (command.StartsWith("-data-disassemble"))
				isDisassembly = true;
			else if (command.StartsWith("x/"))
			{
				var rg = new Regex("x/[0-9]+i");
				if (rg.IsMatch(command))
					isDisassembly = true;
			}

			if (isDisassembly)
				context.Type = GDBTimeoutType.DisassemblyCommand;
			else if (command.StartsWith("-file-list-exec-source-files"))
				context.Type = GDBTimeoutType.SourceFilesCommand;
		}

		// The ping action depends on the wait type: break-in waits call ResumeExecution, and all
		// other waits call EvaluateProbe.
		if (isBreakIn)
			context.PingAction = () => gdb.ResumeExecution();
		else
			context.PingAction = () => gdb.EvaluateProbe(true);

		// Asks GDB's TimeoutCallback, if one is set, for a decision; with no callback, the answer
		// is None.
		context.ShouldTerminateNow = () =>
		{
			var callback = gdb.TimeoutCallback;
			if (callback != null)
			{
				var e = new GdbSession.TimeoutEventArgs { Message = command };
				callback(e);
				return e.Decision;
			}
			return GDBController.GDBTimeoutDecision.None;
		};

		// The active toolchain gets the first chance to handle the timeout; the window is shown
		// only when there is no registry or the toolchain does not return true.
		var host = HostHelpers.DefaultContext.ProjectRegistry;
		bool showWindow;
		if (host == null)
			showWindow = true;
		else
			showWindow = host.ActiveToolchain?.HandleGDBTimeout(context) != true;

		if (showWindow)
		{
			GDBTimeoutWindow window = null;
			try
			{
				// Reads the WPF Dispatcher's non-public _disableProcessingCount by reflection; a
				// positive count means dispatcher processing is disabled, so no modal window is
				// opened. If the field can't be read, the dispatcher is treated as not suspended.
				bool dispatcherSuspended = false;
				try
				{
					var field = typeof(Dispatcher).GetField("_disableProcessingCount", BindingFlags.Instance | BindingFlags.NonPublic);
					int count = (int)field.GetValue(Dispatcher.CurrentDispatcher);
					dispatcherSuspended = count > 0;
				}
				catch
				{
				}

				// Throwing here lands in the outer catch, which closes any window and swallows the
				// error, so the decision stays at its default.
				if (dispatcherSuspended)
					throw new InvalidOperationException("Dispatcher is suspended");

				window = new GDBTimeoutWindow { DataContext = context };
				HostHelpers.ShowWindowDialog(window);
			}
			catch
			{
				try
				{
					window?.Close();
				}
				catch
				{
				}
			}
		}

		// Any non-default decision marks the wait as handled and requests a break-in; StopSession
		// also terminates GDB and raises ModuleLoaded with true.
		handled = context.Decision != default(GDBController.GDBTimeoutDecision);
		if (handled)
			gdb.RequestBreakIn(true);

		if (context.Decision == GDBController.GDBTimeoutDecision.StopSession)
		{
			gdb.Terminate();
			ModuleLoaded?.Invoke(this, new TargetStateEventArgs(true));
		}
	}

	/// <summary>
	/// The log handler is unsubscribed before the session is disposed, and the log is closed
	/// afterwards.
	/// </summary>
	public void Dispose()
	{
		if (Interlocked.Exchange(ref disposed, 1) == 0)
		{
			var gdb = Debugger;
			if (gdb != null && gdbLog != null)
				gdb.OutputReceived -= gdbLog.WriteEntry;
			Session?.Dispose();
			gdbLog?.Dispose();
			gdbLog = null;
		}
	}

	public CodeLocation GetCurrentFrame()
	{
		var location = RequiredDebugger.ParseSymbolInfo();
		return new CodeLocation(location.File, location.Line);
	}

	/// <summary>
	/// A false result from ResumeExecution becomes an exception.
	/// </summary>
	public void Stop()
	{
		if (!RequiredDebugger.ResumeExecution())
			throw new Exception("Failed to request a debug break");
	}

	/// <summary>
	/// Throws if GDB is already started. ActiveDevice is taken from the backend only when the
	/// backend implements ISessionFactory.
	/// </summary>
	public void Start()
	{
		if (Debugger != null)
			throw new Exception("GDB session is already started");
		Session.StartGdb();
		ActiveDevice = (Session.Backend as ISessionFactory)?.Session;
		var service = ActiveDevice as IRunnableService;
		if (service != null)
		{
			var gdb = Session.Debugger;
			if (gdb != null)
			{
				// IsRunning is set to true on each stop report and to false on each intercepted
				// command; its initial value is the negation of IsTargetRunning.
				gdb.StopReported += (s, record) => service.IsRunning = true;
				gdb.CommandIntercepted += (s, flag) => service.IsRunning = false;
				service.IsRunning = !gdb.IsTargetRunning;
			}
		}
	}

	public void Pause()
	{
		var s = RequiredDebugger;
		// When the setting is on, user breakpoints exist, the debugger is not in an interrupt
		// context and the inferior has not started, a breakpoint at "main" is created first (its
		// error is ignored), followed by OnStoppedAtEntryPoint.
		if (HostHelpers.DefaultContext.AppSettings.Common.Debug.StopIfAllBreakpointsArePending && s.Options.HasUserBreakpoints() && !s.IsInInterruptContext && !Session.InferiorStarted)
		{
			s.LogInfo("All created breakpoints are pending. VisualKernel will stop at the entry point.");
			s.GetThreads();
			string error;
			s.Options.TryCreateBreakpoint("main", out error, false);
		}
		Session.OnStoppedAtEntryPoint();
	}

	public void ResetCache()
	{
		RequiredDebugger.Signals?.ResetToDefaults();
	}

	public void SetSignalHandling(string signal, bool? pass)
	{
		// The warning appears only when pass is false and the signal matches the BreakpointSignal
		// pattern. Declining leaves handling unchanged, and a ticked checkbox is saved to
		// settings. A null signal skips the check and goes straight to SetStop.
		if (signal != null)
		{
			if (pass == false && RegularExpressionCollection.Instance.GDB.BreakpointSignal.IsMatch(signal))
			{
				bool dontShowAgain = !HostHelpers.DefaultContext.AppSettings.Common.GDBSession.EnableSignalWarnings;
				if (!MessageDialogs.AskYesNoWithCheckBox("Changing the handling for " + signal + " may prevent debugging from working correctly. Do you want to proceed changing it?", "Do not show this warning again", ref dontShowAgain, AdvancedMessageBox.MessageBoxImageType.Warning))
					return;

				if (dontShowAgain)
				{
					HostHelpers.DefaultContext.AppSettings.Common.GDBSession.EnableSignalWarnings = false;
					HostHelpers.DefaultContext.AppSettings.Save();
				}
			}
		}

		RequiredDebugger.Signals?.SetStop(signal, pass);
	}

	public void SetSuspended(bool terminatedByUser)
	{
		// A failure to terminate is shown in a dialog, but teardown continues: flag, resource
		// release, EndSession and Dispose.
		try
		{
			Session?.Terminate();
		}
		catch (Exception ex)
		{
			MessageDialogs.HandleException(ex);
		}

		if (terminatedByUser && Session != null)
			Session.TerminatedByUser = true;
		Session?.ReleaseResources();
		Session?.Project.EndSession(true);
		Dispose();
	}

	public void SetBreakpoint(TaskState2 kind, int threadId)
	{
		// The step tracker is notified before the kind is mapped, so it is also notified for a
		// value that then throws ArgumentException. The mapping is None to Next, Pending to
		// NextInstruction, Running to Finish, Done to Step, and Failed to StepInstruction.
		Session?.StepTracker?.OnStep(kind);
		MiSession.StepKind2 step;
		switch (kind)
		{
			case TaskState2.None:
				step = MiSession.StepKind2.Next;
				break;
			case TaskState2.Pending:
				step = MiSession.StepKind2.NextInstruction;
				break;
			case TaskState2.Running:
				step = MiSession.StepKind2.Finish;
				break;
			case TaskState2.Done:
				step = MiSession.StepKind2.Step;
				break;
			case TaskState2.Failed:
				step = MiSession.StepKind2.StepInstruction;
				break;
			default:
				throw new ArgumentException("kind");
		}

		string error;
		if (!RequiredDebugger.ExecuteStep(step, threadId, true, out error))
			throw new Exception(error ?? "Step Failed");
	}

	public void Refresh()
	{
		Session?.RefreshState();
	}

	public IDebugModule[] GetModules()
	{
		var gdb = RequiredDebugger;
		// Returns null when the provider's snapshot is null; otherwise each symbol is wrapped in a
		// DebugModule.
		return gdb.Options.Provider.Snapshot()?.Select(m => new DebugModule(gdb, m)).ToArray();
	}

	public string GetFilePath(RawSourceFilePath path)
	{
		// Allows the mapper to download the file; returns null when the session has no source
		// mapper.
		return Session.SourceMapper?.MapRemotePath(path.Path, Session.HostConnection, Session.PathSettings, SourcePathMapper.SourceLookupMode.AllowDownload);
	}

	public RawSourceFilePath ToRawPath(string path)
	{
		return new RawSourceFilePath(Session.SourceMapper?.MapLocalPath(path, Session.PathSettings));
	}

	public void LoadSymbols(string path)
	{
		Session.LoadSymbolFile(path);
	}

	public SymbolInfo2 GetSymbol(ulong address)
	{
		ulong offset;
		var name = RequiredDebugger.GetSymbolName(address, out offset);
		return new SymbolInfo2(Session.Demangle(name), offset);
	}

	public string FormatAddress(ulong address, int width)
	{
		return Session.FormatAddress(address, width);
	}

	public SourceLocation3 LookupSymbol(RawSourceLocation location)
	{
		ulong start, end;
		// A line with no address yields the default SourceLocation3.
		if (!Session.Debugger.TryGetLineAddress(location.File.Path, location.OneBasedLine, out start, out end))
			return default(SourceLocation3);
		return new SourceLocation3(start, end);
	}

	public RawSourceLocation ResolveLocation(ulong address)
	{
		var line = RequiredDebugger.GetLineForAddress(address);
		return new RawSourceLocation(new RawSourceFilePath(line.File), line.Line);
	}

	public RegisterSet ReadRegister(ulong address, int size)
	{
		uint offset;
		// The trimmed read may skip leading bytes; the reported offset moves the start
		// accordingly, e.g. address 0x1000 with offset 4 gives a set starting at 0x1004.
		var data = RequiredDebugger.ReadTrimmedMemory(address, size, out offset);
		return new RegisterSet(address + offset, data);
	}

	public Disassembly2 Disassemble(ulong address, DisassemblyOptions options)
	{
		if (RequiredDebugger.DisassemblyDisabled)
			return null;

		// The default range is the whole address space for the pointer size: 4 bytes gives (1 <<
		// 32) - 1 = 0xFFFFFFFF. Eight bytes keeps ulong.MaxValue, because C# masks a 64-bit shift
		// count, so 1ul << 64 would be 1. A symbol containing the address narrows the range to
		// that symbol.
		ulong start = 0;
		ulong end = ulong.MaxValue;
		if (RequiredDebugger.PrimitiveTypes.PointerSize != 8)
			end = (1ul << RequiredDebugger.PrimitiveTypes.PointerSize * 8) - 1;

		var symbol = RequiredDebugger.FindSymbolByAddress(address);
		if (symbol != null)
		{
			start = symbol.Address;
			end = symbol.EndAddress;
		}
		return new GdbDisassembly(Session, address, start, end);
	}

	public void WriteMemory(ulong addr, byte[] data)
	{
		if (!RequiredDebugger.WriteMemory(addr, data, data.Length))
			throw new Exception(string.Format("Failed to write memory at 0x{0:x8}", addr));
	}

	/// <summary>
	/// Keeps characters outside angle brackets and parentheses, writes "..." for each closing
	/// '&gt;', and drops parenthesized contents. Tracing "foo&lt;int&gt;(char)": "foo&lt;" is kept,
	/// "int" is skipped, '&gt;' adds "..." then itself, '(' is kept, "char" is skipped, and ')' is
	/// kept, giving "foo&lt;...&gt;()".
	/// </summary>
	static string ReimplementSymbolPrinters(string name)
	{
		var b = new StringBuilder(name.Length);
		int canGoInChevrons = 0, canGoInParentheses = 0;
		foreach (var ch in name)
		{
			if (ch == '>')
			{
				canGoInChevrons--;
				b.Append("...");
			}
			else if (ch == ')')
				canGoInParentheses--;

			if (canGoInChevrons == 0 && canGoInParentheses == 0)
				b.Append(ch);

			if (ch == '<')
				canGoInChevrons++;
			else if (ch == '(')
				canGoInParentheses++;
		}

		return b.ToString();
	}

	public SourceLine[] GetRanges(SourceLocation3 range)
	{
		// Returns null when there are no step-into rules, the range is empty or inverted, or the
		// range is 500 bytes or longer.
		var rules = Session?.StepIntoRules;
		if (rules == null)
			return null;

		if (range.Start != 0 && range.End > range.Start)
		{
			int count = (int)range.Length;
			if (count < 500)
			{
				var result = new List<SourceLine>();
				var instructions = RequiredDebugger.GetSourceLines(range.Start, count);
				if (instructions != null)
				{
					foreach (var insn in instructions)
					{
						if (insn.Address >= range.Start && insn.Address <= range.End)
						{
							foreach (var template in rules.CallInstructionTemplates)
							{
								try
								{
									var match = template.Match(insn.Function);
									if (match.Success)
									{
										// Format arguments are the instruction address as {0},
										// then every match group starting at {1}. Group 0 is the
										// whole match, so the first capture is {2}.
										var formatArgs = new List<object> { insn.Address };
										foreach (object group in match.Groups)
											formatArgs.Add(group);

										var label = string.Format(template.LabelFormat, formatArgs.ToArray());
										// Names starting with "_Z" are demangled; if demangling
										// gives null or no change, it is retried without the '@'
										// suffix, e.g. "_Z3foov@plt" is retried as "_Z3foov".
										if (label.StartsWith("_Z"))
										{
											var demangled = Session.Demangle(label);
											if (demangled == null || demangled == label)
											{
												int idx = label.IndexOf('@');
												if (idx != -1)
													demangled = Session.Demangle(label.Substring(0, idx));
											}
											if (demangled != null)
												label = demangled;
										}

										label = ReimplementSymbolPrinters(label);
										result.Add(new SourceLine(label, insn.Address, template.IsCallSite));
										// Only the first matching template labels an instruction;
										// a template that throws, such as with a bad format index,
										// is skipped and the next one is tried.
										break;
									}
								}
								catch
								{
								}
							}
						}
					}
				}
				return result.ToArray();
			}
		}
		return null;
	}

	public int PointerSize
	{
		get { return RequiredDebugger.PrimitiveTypes.PointerSize; }
	}

	public ITracingSession ActiveDevice { get; private set; }

	public void FormatValue(int threadId, ref string value)
	{
		Debugger?.OnBreakpointUpdated(threadId, ref value);
	}

	public IDebugger GetThread(int threadId)
	{
		return new StackFrameList(Session, threadId);
	}

	public ExpressionEvaluatorBase GetFrameLocals(IStackFrame frame)
	{
		return new GdbExpressionEvaluator(Session, frame);
	}

	static DebugThreadInfo CreateThreadInfo(MiSession.ThreadInfo ti)
	{
		// Details are preferred over ThreadName when both exist.
		return new DebugThreadInfo(ti.Id, ti.TargetId, ti.Location, ti.State, ti.Details ?? ti.ThreadName);
	}

	public DebugThreadInfo[] GetThreads()
	{
		var s = RequiredDebugger;
		Logger.Diagnostics.WriteLine(string.Format("GDBSessionWrapperAdapter.GetAllThreads() [{0}]", s.CanAcceptCommands));
		// Returns null instead of querying when the debugger can't accept commands.
		if (!s.CanAcceptCommands)
			return null;
		return ((MiSession)s).GetThreads().Select(CreateThreadInfo).ToArray();
	}

	public IDebugLocation Evaluate(BreakpointRequest request)
	{
		var bw = RequiredDebugger.Options;
		DebuggerSession.BreakpointManager.Breakpoint2 bp;
		var r2 = request as BreakpointRequest.BySourceLocation;
		if (r2 != null)
		{
			IHighLevelLanguageBreakpoint hl = null;
			// Only the first tweaker is consulted, because the loop breaks after one iteration. A
			// high-level breakpoint it creates is wrapped directly; otherwise a GDB source-line
			// breakpoint is inserted.
			foreach (var t in Session.Tweakers.EnsureNotNull())
			{
				hl = t.Extension.TryCreateBreakpoint(Session.Project.ProjectSettings2, r2.Location);
				break;
			}
			if (hl != null)
				return new HighLevelBreakpoint(Session, hl);

			bp = bw.InsertBreakpoint(r2.Location.File.Path, r2.Location.OneBasedLine, r2.Condition, true, true);
		}
		else
		{
			var r3 = request as BreakpointRequest.ByFunction;
			if (r3 != null)
				bp = bw.CreateBreakpointAtLocation(r3.Function, r3.Line);
			else
			{
				var r4 = request as BreakpointRequest.ByAddress;
				if (r4 != null)
				{
					bp = bw.CreateBreakpointAtAddress(r4.Address, false, true);
					// Address breakpoints requested as step targets are switched to Step mode.
					if (bp != null && r4.IsStepTarget)
						bp.Mode = DebuggerSession.BreakpointManager.StepMode.Step;
				}
				else
				{
					var r5 = request as BreakpointRequest.ByExpression;
					if (r5 != null)
						bp = bw.CreateBreakpoint(r5.Expression, true);
					else
					{
						var r6 = request as BreakpointRequest.ByVariable;
						if (r6 != null)
						{
							var m = HostHelpers.DefaultContext.AppSettings.Common.Debug.DataBreakpointMode;
							// The first flag is false only for WriteOnly, and the second only for
							// ReadOnly; any other mode passes true for both.
							bp = bw.CreateWatchpoint(r6.Name, m != CommonSettings.DataBreakpointMode.WriteOnly, m != CommonSettings.DataBreakpointMode.ReadOnly);
						}
						else
							throw new Exception("Unsupported breakpoint request: " + request);
					}
				}
			}
		}

		// Every request kind converges here, so a null breakpoint from any creation call throws.
		if (bp == null)
			throw new Exception("Failed to create a GDB breakpoint");

		return new GdbBreakpoint(Session, bp);
	}

	public IAbstractCodeLocation ResolveLocation(RawSourceLocation location)
	{
		// Always returns null.
		return null;
	}

	public void ExpandPath(ref string path)
	{
		// A repeated query for the last path returns the cached result, including a cached null,
		// without re-checking ignored prefixes or opening the window.
		if (path == lastMissingFile)
		{
			path = lastMissingMapping;
			return;
		}

		lastMissingFile = path;

		try
		{
			foreach (var file in ignoredPaths)
			{
				if (path.StartsWith(file))
				{
					path = null;
					return;
				}
			}

			// The window either resolves the file, optionally suggesting a directory mapping that
			// is added to both the session and the project, or names a prefix to ignore and can
			// turn off missing-source lookup in settings.
			var r = MissingSourceFileWindow.Run(new MissingSourceFileWindow.Parameters(Session.Project.ExecutablePath, path));

			if (r.ResolvedPath != null)
			{
				path = r.ResolvedPath;

				if (r.SuggestedMapping != null)
				{
					var npe = r.SuggestedMapping.ToSourceDirMappingEntry();
					Session.AddSourceMapping(null, npe);
					Session.Project.DirectoryMapping?.Directories?.Add(npe);
				}
			}
			else if (r.IgnoredPath != null)
			{
				ignoredPaths.Add(r.IgnoredPath);
				if (r.DisableSourceLocation)
				{
					HostHelpers.DefaultContext.AppSettings.Common.Debug.LocateMissingSourceFiles = false;
					HostHelpers.DefaultContext.AppSettings.Save();
				}
			}
		}
		finally
		{
			// Runs on every exit path, so the cache also records a null result from an ignored
			// prefix.
			lastMissingMapping = path;
		}
	}

	void ScheduleInteractiveStartup(DebugSession session)
	{
		// This is the StartupHandler installed by the constructor; it runs RunInteractiveStartup
		// through InvokeBlocking.
		HostHelpers.InvokeBlocking(() => RunInteractiveStartup(session));
	}

	/// <summary>
	/// Exposes one MiSession.Symbol as a module; each property reads straight from the symbol, and
	/// Tag writes back to it.
	/// </summary>
	public class DebugModule : IDebugModule
	{
		DebuggerSession debugger;
		MiSession.Symbol symbol;

		public DebugModule(DebuggerSession debugger, MiSession.Symbol symbol)
		{
			this.debugger = debugger;
			this.symbol = symbol;
		}

		public string ShortName
		{
			get { return symbol.Name; }
		}

		public string FullPath
		{
			get { return symbol.FileName; }
		}

		public string Version
		{
			get { return symbol.Section; }
		}

		public ulong StartAddress
		{
			get { return symbol.Address; }
		}

		public ulong Size
		{
			get { return symbol.Length; }
		}

		public bool SymbolsLoaded
		{
			get { return symbol.IsFunction; }
		}

		public string SymbolFilePath
		{
			get { return symbol.Language; }
		}

		public object Tag
		{
			get { return symbol.Tag; }
			set { symbol.Tag = value; }
		}

		public void ReloadSymbols()
		{
			// A failed reload throws with the symbol's text in the message.
			if (!debugger.TryLoadSymbols(symbol))
				throw new Exception("Failed to reload symbols for " + symbol);
		}

		public string TryQueryAdditionalInformation()
		{
			return debugger.GetLocationText(symbol);
		}
	}

	/// <summary>
	/// Per-thread frame source. The last successful frame list is cached and returned when a direct
	/// query yields null.
	/// </summary>
	private class StackFrameList : IDebugger
	{
		DebugSession session;
		readonly int threadId;
		IStackFrame[] cachedFrames;

		public int ThreadId
		{
			get { return threadId; }
		}

		public StackFrameList(DebugSession session, int threadId)
		{
			this.session = session;
			this.threadId = threadId;
		}

		public IStackFrame[] GetStackFrames(FrameQueryFlags flags)
		{
			var s = session;
			var stack = s?.Debugger?.GetThreadFrames(ThreadId, (flags & FrameQueryFlags.OuterFrameOnly) != 0, (flags & FrameQueryFlags.InnerFrame) != 0, -1, 0);
			// A null stack, from a missing debugger or a failed query, returns the cache, which is
			// still null before the first success.
			if (stack == null)
			{
				Logger.DefaultLogHandlers.WriteLine("Failed to query stack frames directly (likely due to reentrancy). Returning cached frame list.");
				return cachedFrames;
			}

			// On the session's first frame query, the counter is bumped, any stored license is
			// read and stored again, and FramesQueried is set.
			if (s.FrameQueryCount == 0)
			{
				s.FrameQueryCount++;
				var license = LicenseStorage.ReadLicense();
				if (license != null)
					LicenseStorage.StoreLicenseBytes(license);
				s.FramesQueried = true;
			}

			var ret = new List<IStackFrame>(stack.Length);
			foreach (var f in stack)
				ret.Add(new GdbStackFrame(s, ThreadId, f));

			// Each tweaker may filter the list in place and writes its own State while doing so.
			if (s.Tweakers != null)
			{
				foreach (var t in s.Tweakers)
					t.Extension.FilterStackFrames(session, ret, out t.State);
			}

			return cachedFrames = ret.ToArray();
		}

		public void ReadRegister(int register, ref uint value)
		{
			session?.Backend?.TryGetRange(ThreadId, register, out value);
		}

		public void SetBreakpoint(ulong address, IAbstractCodeLocation location)
		{
			// The step tracker learns the run-to address before WriteValueAt is sent.
			session?.StepTracker?.OnRunToAddress(address);
			session?.Debugger.WriteValueAt(address);
		}

		public LocalizedText Evaluate(FramePropertyFlags flags)
		{
			var r = default(LocalizedText);
			var s = session;
			// The first call per session sets FramePropertiesQueried and calls PersistLicense.
			if (s != null && !s.FramePropertiesQueried)
			{
				s.FramePropertiesQueried = true;
				LicenseStorage.PersistLicense();
			}

			// Thread name and function name are read independently; a failure in either is
			// swallowed and leaves that field at its default.
			if ((flags & FramePropertyFlags.ThreadName) != 0)
			{
				var threads = s?.Debugger?.VirtualThreads;
				if (threads != null)
				{
					try
					{
						r.Title = threads.GetThreadName(ThreadId);
					}
					catch
					{
					}
				}
			}

			if ((flags & FramePropertyFlags.FunctionName) != 0)
			{
				var threads = s?.Debugger?.VirtualThreads;
				if (threads != null)
				{
					try
					{
						var pc = threads.GetThreadProgramCounter(ThreadId);
						if (pc.HasValue)
						{
							ulong offset;
							var name = s.Debugger.GetSymbolName(pc.Value, out offset);
							// With no symbol name, the program counter is shown as 8-digit hex,
							// e.g. 0x8000123 gives "08000123".
							r.Description = name ?? string.Format("{0:x8}", pc.Value);
						}
					}
					catch
					{
					}
				}
			}
			return r;
		}
	}

	/// <summary>
	/// Wraps a language-extension breakpoint. Changes to a breakpoint without background access are
	/// made under a stop lease, which is disposed right after the change.
	/// </summary>
	private class HighLevelBreakpoint : IDebugLocation
	{
		DebugSession session;
		IHighLevelLanguageBreakpoint breakpoint;
		object tag;

		public HighLevelBreakpoint(DebugSession session, IHighLevelLanguageBreakpoint breakpoint)
		{
			this.session = session;
			this.breakpoint = breakpoint;
		}

		public bool IsEnabled
		{
			get { return breakpoint.Enabled; }
			set
			{
				if (!breakpoint.SupportsBackgroundAccess)
				{
					using (session.Debugger.RequestStopLease(false))
						breakpoint.Enabled = value;
				}
				else
					breakpoint.Enabled = value;
			}
		}

		public bool IsResolved
		{
			get { return breakpoint.IsBound; }
		}

		public object Tag3
		{
			get { return tag; }
			set { tag = value; }
		}

		public RawSourceLocation Location
		{
			get { return breakpoint.Location; }
		}

		public void Remove()
		{
			if (!breakpoint.SupportsBackgroundAccess)
			{
				// A null lease is allowed in a using statement, so with no debugger the delete
				// still runs, just without a lease.
				using (session?.Debugger?.RequestStopLease(false))
					breakpoint.Delete();
			}
			else
				breakpoint.Delete();
		}
	}

	private class GdbBreakpoint : IBreakpointOwner, IDebugLocation, IAdvancedBreakpoint
	{
		DebugSession session;
		DebuggerSession.BreakpointManager.Breakpoint2 breakpoint;
		readonly RawSourceLocation location;

		/// <summary>
		/// Setting Owner to this is how OnBreakpointsChanged finds the wrapper. A source location
		/// is built only for location kind 0; other kinds leave Location at its default.
		/// </summary>
		public GdbBreakpoint(DebugSession session, DebuggerSession.BreakpointManager.Breakpoint2 breakpoint)
		{
			this.session = session;
			this.breakpoint = breakpoint;
			breakpoint.Owner = this;
			if (breakpoint.Location.Kind == 0)
				location = new RawSourceLocation(new RawSourceFilePath(breakpoint.Location.FileName), (int)breakpoint.Location.Position);
		}

		public override string ToString()
		{
			return string.Format("Breakpoint #{0}", breakpoint.Number);
		}

		public bool IsEnabled
		{
			get { return breakpoint.IsActive; }
			set { SetEnabled(value, null); }
		}

		public bool IsResolved
		{
			get { return breakpoint.HasLocations; }
		}

		public object Tag3
		{
			get { return breakpoint.UserData; }
			set { breakpoint.UserData = value; }
		}

		public RawSourceLocation Location
		{
			get { return location; }
		}

		/// <summary>
		/// A null instance applies to the whole breakpoint. An explicit false result throws
		/// NotSupportedException, while a missing debugger makes the null-conditional chain do
		/// nothing.
		/// </summary>
		void SetEnabled(bool enabled, DebuggerSession.BreakpointManager.BreakpointLocation2 instance)
		{
			if (session?.Debugger?.Options?.SetBreakpointEnabled(breakpoint, enabled, instance) == false)
				throw new NotSupportedException();
		}

		public IBreakpointInstance[] Locations
		{
			get { return breakpoint.Locations?.Select(CreateLocation).ToArray(); }
		}

		public bool IsHardware
		{
			get { return breakpoint.IsHardware; }
		}

		public int IgnoreCount
		{
			get { return breakpoint.HitCount; }
			// The new count is stored in HitCount, then pushed to GDB with RefreshBreakpoint.
			set
			{
				breakpoint.HitCount = value;
				session.Debugger?.Options?.RefreshBreakpoint(breakpoint);
			}
		}

		public void Remove()
		{
			if (session?.Debugger?.Options.DeleteBreakpoint(breakpoint) == false)
				throw new NotSupportedException();
		}

		public void SetPassCount(PassCountMode mode, int count)
		{
			DebuggerSession.BreakpointManager.IgnoreMode ignoreMode;
			// Maps None to Zero, AtLeast to Minimum, Equal to Exact, and Multiple to Multiple; any
			// other mode throws before GDB is contacted.
			switch (mode)
			{
				case PassCountMode.None:
					ignoreMode = DebuggerSession.BreakpointManager.IgnoreMode.Zero;
					break;
				case PassCountMode.AtLeast:
					ignoreMode = DebuggerSession.BreakpointManager.IgnoreMode.Minimum;
					break;
				case PassCountMode.Equal:
					ignoreMode = DebuggerSession.BreakpointManager.IgnoreMode.Exact;
					break;
				case PassCountMode.Multiple:
					ignoreMode = DebuggerSession.BreakpointManager.IgnoreMode.Multiple;
					break;
				default:
					throw new NotSupportedException();
			}

			if (session.Debugger?.Options.UpdateBreakpoint(breakpoint, ignoreMode, count) == false)
				throw new Exception("Failed to update pass count");
		}

		public void SetCondition(string condition, bool isExpression)
		{
			if (!session.Debugger.Options.SetCondition(breakpoint, condition, isExpression))
				throw new Exception("Failed to set breakpoint condition");
		}

		BreakpointLocation CreateLocation(DebuggerSession.BreakpointManager.BreakpointLocation2 instance)
		{
			return new BreakpointLocation(session, this, instance);
		}

		/// <summary>
		/// One resolved address of a GdbBreakpoint. Reading IsEnabled returns the owner's state,
		/// while setting it disables or enables only this location.
		/// </summary>
		private class BreakpointLocation : IBreakpointInstance
		{
			DebugSession session;
			GdbBreakpoint owner;
			DebuggerSession.BreakpointManager.BreakpointLocation2 location;

			public BreakpointLocation(DebugSession session, GdbBreakpoint owner, DebuggerSession.BreakpointManager.BreakpointLocation2 location)
			{
				this.session = session;
				this.owner = owner;
				this.location = location;
			}

			public ulong Address
			{
				get { return location.Address; }
			}

			public bool IsEnabled
			{
				get { return owner.IsEnabled; }
				set { owner.SetEnabled(value, location); }
			}

			public object Tag4
			{
				get { return location.Tag; }
				set { location.Tag = value; }
			}

			public void Disable()
			{
				// Locations without a number are left untouched.
				if (location == null || location.Number == null)
					return;
				IsEnabled = false;
			}
		}
	}
}
