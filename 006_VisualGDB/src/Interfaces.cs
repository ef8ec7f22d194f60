/*
 * Declares contracts that other parts of the debugger and project system implement, covering
 * register watching, refactoring context, tracepoints, toolchain sessions, source control,
 * scrolling, window state, dependency resolution, CMake server replies and VirtualBox probing.
 * Nothing here carries behavior; each member's meaning comes from its implementations. Several
 * contracts derive from IDisposable, so whoever obtains such an object is responsible for
 * disposing it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Windows.Threading;
using BSPEngine;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend;

public interface IRegisterWatcher : IDisposable
{
	VisualGDBExpressions.ExpressionValue ReadRegister(HardwareRegister register);
	bool WriteRegister(HardwareRegister register, ulong value);
	event EventHandler DataReceived;
	event EventHandler StatusChanged;
	bool IsReady { get; }
	int RegisterCount { get; }
	void Reset();
	SymbolEntry2[] GetRegisterArray();
	bool IsLocked { get; }
	/// <summary>
	/// The registers arrive as any enumerable, so a lazy sequence is evaluated when the
	/// implementation enumerates it, not at the call.
	/// </summary>
	IExpressionEvaluator3 CreateWatch(IEnumerable<HardwareRegister> registers);
}

public interface RefactorContext
{
	Value Data { get; }
	ICodeInserter CodeInserter { get; }
	EvaluatorContext QuoteResolver { get; }
	SourceSearch ScriptManager { get; }
	IErrorInfo SelectedScript { get; }
}

public interface ITracepointEditor : ITraceReader, IDisposable
{
	ITraceSource CreateTracepoint(PersistentTracepointLocation location, string name, TracepointTypeIcon icon);
}

internal interface IToolchainProvider3
{
	VisualGDB.Wizard.Toolchains.ToolchainDefinition GetToolchain();
}

public interface ISourceControlProvider
{
	VisualGDB.Backend.Subsystems.Build.CMake.SccInformation SccInfo { get; set; }
	/// <summary>
	/// The handler returns an IDisposable. When several handlers are attached, raising the event
	/// returns only the last handler's result to the code that raised it.
	/// </summary>
	event Func<SccConnectionRequest, IDisposable> ConnectionRequested;
}

public interface ILinuxKernelProject
{
	VisualGDB.LinuxKernel.Subsystems.LinuxKernelCrossCompilationSettings CrossCompilationSettings { get; }
}

public interface IStringLookup
{
	string LookupName(int index);
}

public interface ISettingsReader
{
	BinaryPayload OpenSection(string name, bool create);
	string ReadValue(string name);
}

internal interface IWindowState
{
	int Width { get; set; }
	int Height { get; set; }
	bool IsVisible { get; set; }
	bool IsEnabled { get; set; }
	bool IsSelected { get; set; }
	bool CanClose { get; }
	void Show();
	void Hide();
	void MoveTo(System.Drawing.Point location);
}

public interface IDeferredRunner
{
	bool IsQueued { get; }
	void Enqueue(Action action);
}

public interface IScrollController : IDisposable
{
	TextRange2 Limits { get; set; }
	int Value { get; set; }
	bool Visible { get; set; }
	int Width { get; }
	int Height { get; }
	int Maximum { get; }
	event EventHandler ValueChanged;
	void Register(TextBrowserControl control, System.Windows.Forms.DockStyle dock);
}

internal interface IDebugProjectSink : IAddressResolver2, IValueConverter2
{
	void ApplyProjectInfo(DebugInfoCollector collector, VisualGDB.Backend.Subsystems.IDELevelProjectInfoForDebugging projectInfo);
}

public interface IResizableHost
{
	System.Drawing.Rectangle Bounds { get; set; }
	System.Windows.Forms.Control HostControl { get; }
}

internal interface IValueComparer
{
	/// <summary>
	/// Both arguments are passed by reference, so an implementation can read and also change the
	/// caller's variables.
	/// </summary>
	bool AreEqual(ref ScopedRef left, ref ScopedRef right);
}

public interface IExtendedTerminal : ITerminalSession, IDisposable
{
	void Reconnect();
}

internal interface IToolchainSession : IDisposable
{
	void ApplyFlags(ToolFlags flags);
	/// <summary>
	/// params lets callers pass separate strings or one array. A call with no arguments receives an
	/// empty array.
	/// </summary>
	void AddArguments(params string[] arguments);
	void Initialize();
	void Finish();
	void SetVariable(string name, string value);
	void Activate(LoadedToolchain toolchain);
	void RemoveEntry(string name);
}

internal interface IProjectSource2 : IRepairable
{
	ErrorCode2 ProjectSettings { get; }
}

public interface IBeforeLoadHook : ICommitScopeProvider
{
	void BeforeLoad();
}

internal interface IDependencyResolver
{
	List<KernelModuleInfo> GetDependencies(IDebugSession session);
	bool TryResolve(IDebugSession session, KernelModuleInfo module, SectionCallbackDelegate callback, bool force);
	IWatchSource[] Sources { get; }
}

public interface IObservableTask<ResultType> : MeldeTia.Tasks.ITaskWithProgress, INotifyPropertyChanged
{
	TaskOutcome<ResultType>? LatestResult { get; }
	/// <summary>
	/// When dispatcher is omitted, the compiler passes null at the call site.
	/// </summary>
	IDisposable Subscribe(Action<TaskOutcome<ResultType>> handler, Dispatcher dispatcher = null);
}

public interface IDeviceContext
{
	EvaluationResult Device { get; }
	ILiveWatchSession CreateSession();
}

public interface IAddressResolver
{
	LanlaLix.AddressInfo ResolveAddress(ulong address);
	bool IsLoaded { get; }
}

internal interface IReplyHandler
{
	void HandleReply(CMakeServerClient.Message.Reply.CodeModel codeModel, CMakeServerClient.Message.Reply.BuildFiles buildFiles, CMakeServerClient.Message.Reply.Cache cache, object context);
	IReportWriter GetSnapshot();
	void LogError(Exception exception, string message, bool fatal);
}

/// <summary>
/// Extending IEquatable of itself requires implementations to supply Equals(IMatchable) for
/// comparing matchers, in addition to Matches for testing a package.
/// </summary>
internal interface IMatchable : IEquatable<IMatchable>
{
	bool Matches(KernelPackage package);
}

internal interface IScanPlanner : IDisposable
{
	IPageReader BuildPlan(IEnumerable<SyncActionList.SyncAction> entries);
	RemoteFileSet GetResult();
	/// <summary>
	/// location is passed by ref, so CollectItems can update the caller's SourceLocation alongside
	/// the two lists it receives.
	/// </summary>
	void CollectItems(List<SyncActionList.SyncAction> entries, List<InstallPath> paths, ref SourceLocation location, IBuildGraphService graph);
}

public interface IVirtualBoxProbe
{
	VirtualMachineController.Engines.VirtualBox.VirtualBoxRegexes Patterns { get; }
	Microsoft.Win32.RegistryKey OpenRegistry();
	void RunInBackground(ThreadStart action);
	/// <summary>
	/// Callers that omit fallback pass null.
	/// </summary>
	string[] FindMatches(string input, string pattern, string group, string fallback = null);
}
