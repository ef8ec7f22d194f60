using System;
using System.Collections.Generic;
using BSPEngine;
using VisualGDB;
using VisualGDB.Backend;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Backend.Subsystems.Settings;
using VisualGDBExtensibility;
using ZalmeZa.Commands;

/// <summary>
/// The gdb session controller of an embedded project: the debug method starts its gdb stub
/// (through GdbDebugSession), gdb loads the built program and connects to the stub, and the
/// target is started the way the debug method says. It handles the target's semihosting calls
/// (program console and the data channels of tests and real-time watch) and carries the
/// session's profiler and chronometer.
/// </summary>
internal class EspIdfDebugSettings : ISessionController
{
	readonly ProjectContext4 _Context;
	readonly EmbeddedDebugSubsystemSettings _Settings;
	readonly ConfiguredDebugMethod _Method;
	readonly GdbDebugSession _Session;
	readonly SemihostingMode _SemihostingMode;
	readonly Dictionary<int, IBufferWriter> _Channels = new Dictionary<int, IBufferWriter>();
	DebuggerSession _GDB;
	LaunchResult _Stub;
	ArmSemihostingConsole _Semihosting;
	bool _StopAfterEachSemihostingCall;

	/// <param name="method">The project's debug method, resolved against its BSP.</param>
	/// <param name="profiler">The profiler of the session; null when profiling is off.</param>
	/// <param name="witness">The chronometer told of every stop; null when there is none.</param>
	public EspIdfDebugSettings(ProjectContext4 context, EmbeddedDebugSubsystemSettings settings, ISettingsObjectWithDriverCheckSetting driverSettings, LoadedBSP.ConfiguredMCU mcu, Dictionary<string, string> variables, ConfiguredDebugMethod method, SemihostingMode semihostingMode, ProfilerSession profiler, IStopObserver witness)
	{
		_Context = context;
		_Settings = settings;
		_Method = method;
		_SemihostingMode = semihostingMode;
		Profiler = profiler;
		Witness = witness;
		_Session = new GdbDebugSession(context, driverSettings, mcu, variables, method);
		ProjectDir = mcu?.BSP;
	}

	/// <summary>The build context of the session.</summary>
	public ProjectContext4 Context => _Context;

	/// <summary>
	/// The BSP of the session's MCU; relative MCU definition files are found in its directory.
	/// </summary>
	public LoadedBSP ProjectDir { get; }

	/// <summary>
	/// The toolchain of the session's BSP; MCU definition files that the profile names relative to
	/// $$SYS:TOOLCHAIN_ROOT$$ are found in its directory.
	/// </summary>
	public LoadedToolchain Toolchain => ProjectDir?.Toolchain;

	public event ChangeHandler SettingsChanged;

	/// <summary>
	/// The profiler of the session; null when profiling is off.
	/// </summary>
	public ProfilerSession Profiler { get; }

	/// <summary>
	/// The chronometer that is told of every stop; null when there is none.
	/// </summary>
	public IStopObserver Witness { get; }

	public DebuggerSession Current => _GDB;

	/// <summary>
	/// This computer, where gdb runs next to the debug method's stub.
	/// </summary>
	public TargetController Target => _Context.DefaultHostContext;

	public bool IsReady => _GDB != null && _GDB.IsTransportReady && !_GDB.HasGdbExited;

	public string Title => _Method?.ToString();

	public BSPEngine.StepOverInterruptsContext StepContext => null;

	/// <summary>
	/// Starts the debug method's stub, then gdb with the built program, and connects gdb to the
	/// stub (the stub's own commands load the program).
	/// </summary>
	public void ApplySettings(DebugCustomizationSettings customization, bool apply)
	{
		_Stub = _Session.LaunchGdbServer(_Method);

		_GDB = new DebuggerSession(_Settings.AdditionalGDBSettings ?? new VisualGDBProjectHelpers.GDBSettings(), RegularExpressionCollection.BuildGDBSessionProfile());
		SettingsChanged?.Invoke(_GDB);
		// Stubs that take Ctrl+C themselves get it; the others are interrupted through gdb.
		if (_Stub?.settings?.SendCtrlCToGDBServer == true)
			_GDB.ReplaceStopHandler(new SendBreakCommand(_Stub.tool));
		else
			_GDB.ReplaceStopHandler(new GdbServerTargetStub());
		if (Witness != null)
			_GDB.StopReported += (sender, record) => Witness.EnterBreakMode(_GDB, record);

		var gdbCommand = _Context.CommandTransformer.ExpandVariables(new CommandLineAction
		{
			Command = _Context.GdbPath,
			Arguments = "--interpreter mi \"$(TargetPath)\"",
			WorkingDirectory = "$(TargetDir)",
		}, true);
		if (string.IsNullOrEmpty(gdbCommand.Command))
			throw new Exception("Cannot find the gdb of the project's toolchain");
		_Context.OnDebugToolLaunching(DebugTool.GDB, gdbCommand);
		_GDB.LogInfo(gdbCommand.CommandLine);
		var process = new AsyncCommandRunner(gdbCommand, _GDB, ProjectInfo2.FindAgentExecutable(false), _Method?.Method?.GenerateCtrlBreakInsteadOfCtrlC ?? false, _Context, false);
		process.Start();
		_GDB.AttachTransport(process, false);

		foreach (var cmd in _Settings.AdditionalStartupCommands.GDBPreStartupCommands ?? new string[0])
			_GDB.ExecuteUserCommand(_Context.CommandTransformer.ResolveMacros(cmd));

		if (!_Session.ConnectToStub(_GDB, _Stub, _Context))
			throw new Exception("The debug method did not start a gdb stub");

		if (_SemihostingMode != SemihostingMode.Disabled)
		{
			_Semihosting = new ArmSemihostingConsole(_GDB, _SemihostingMode, null, 100, true, null, false) { StopAfterEachCall = _StopAfterEachSemihostingCall };
			lock (_Channels)
				foreach (var kv in _Channels)
					_Semihosting.RegisterChannel(kv.Key, kv.Value);
			_Context.Consoles.RegisterConsole(ConsoleManager.ConsoleType.ProgramOutput, ConsoleManager.MessageSource.Debugger, _Semihosting, null);
		}

		foreach (var cmd in _Settings.AdditionalStartupCommands.GDBStartupCommands ?? new string[0])
			_GDB.ExecuteUserCommand(_Context.CommandTransformer.ResolveMacros(cmd));
		_GDB.StartupCommands = _Settings.AdditionalStartupCommands.GDBFinalizationCommands;
	}

	/// <summary>
	/// Starts the program the way the debug method says (run, or continue from the reset
	/// state).
	/// </summary>
	public void Reset()
	{
		_Session.StartDebugging(_GDB, _Method, false, false);
	}

	/// <summary>
	/// Resets the target through the stub and starts the program again, e.g. between two tests.
	/// </summary>
	public void BringToStartPoint(bool runInBackground)
	{
		_GDB.ExecuteUserCommand("monitor reset");
		_Session.StartDebugging(_GDB, _Method, runInBackground, false);
	}

	/// <summary>
	/// Whether gdb must list the threads before the program runs: an RTOS thread plugin reads
	/// its threads from the stopped target.
	/// </summary>
	public bool RequiresThreadListAtStart() => _GDB?.VirtualThreads != null;

	/// <summary>
	/// Semihosting calls then leave the target stopped until SendTestFileOperationResult (tests
	/// read their report data at that stop).
	/// </summary>
	public void SetAngelHandlerToNotify()
	{
		_StopAfterEachSemihostingCall = true;
		if (_Semihosting != null)
			_Semihosting.StopAfterEachCall = true;
	}

	/// <summary>
	/// Lets the target go on after the semihosting call it is stopped at was read.
	/// </summary>
	public void SendTestFileOperationResult()
	{
		_Semihosting?.CompletePendingCall();
	}

	/// <summary>
	/// Sends what the program writes to the semihosting file number to writer.
	/// </summary>
	public void RegisterChannel(int channel, IBufferWriter writer)
	{
		lock (_Channels)
			_Channels[channel] = writer;
		_Semihosting?.RegisterChannel(channel, writer);
	}

	public void Refresh()
	{
		if (_GDB != null && !_GDB.IsTargetRunning)
			_GDB.ExecuteCliCommand("flushregs");
	}

	public void RunLaunchCommand(GdbConsoleLog log)
	{
		throw new NotSupportedException("Embedded programs are started through their debug method, so they cannot run without the debugger");
	}

	public IEnumerable<IHighLevelLanguageEngine> GetLanguageEngines() => null;

	public void TryGetRange(int threadId, int register, out uint result)
	{
		DebugSubsystemBase.ReadRegister(_GDB, threadId, register, out result);
	}

	public void Dispose()
	{
		_Semihosting?.Dispose();
		_Semihosting = null;
		_Session.Dispose();
		if (_Stub?.tool != null && _Stub.settings?.TerminateGDBServerOnExit != false)
			_Stub.tool.TerminateProgram();
	}
}
