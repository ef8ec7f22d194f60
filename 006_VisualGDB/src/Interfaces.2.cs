using System;
using System.Collections.Generic;
using System.IO;
using BSPEngine;
using GalleRio;
using VisualGDB;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDB.LinuxKernel.Subsystems;
using VisualTTY;

public interface ISessionState : IProjectNode2
{
	bool IsEnabled { get; }
	bool Validate2();
	bool IsRunning { get; }
	event LogMessageHandler StateChanged;
}

public interface IMemoryAccessor
{
	/// <summary>
	/// Reads size bytes at address; force asks for the read even where a cached or skipped read
	/// could be used.
	/// </summary>
	byte[] Read(ulong address, int size, bool force = false);
	void Write(ulong address, byte[] data);
	/// <summary>
	/// Writes only the first size bytes of data, so size must not exceed data.Length.
	/// </summary>
	void WriteSegment(ulong address, byte[] data, int size);
}

internal interface IPathResolver2 : IToolchainConfigurator, IStateHolder, IDisposable
{
	string GetLinkerScript(IBuildContext context);
}

public interface INamedResource : IItemExpandable, BuildRequest3
{
	string Title { get; }
}

public interface IStatementFactory<_Statement, _NewStatementArgs> where _Statement : StatementBase
{
	string Name { get; }
	ArgumentModel.IEntrySet CreateStatement(StatementFactory<_Statement, _NewStatementArgs> factory, IPackageResolver resolver, TokenizedValue value, BacktraceContext context, bool flag);
}

public interface IPropertyView
{
	PropertyEntry Entry { get; }
	bool Contains(string name);
	bool IsValid();
	string GetValue();
	string GetDisplayName();
}

public interface ISymbolSource : IBeforeLoadHook, ICommitScopeProvider
{
	ArgumentModel.ParameterSlot[] Categories { get; }
}

public interface ITraceEventSink : BSPEngine.Tracing.ILowLevelTraceTarget, IDisposable
{
	void Trace(TracepointHandle handle);
	event EventHandler<TraceEventArgs> Traced;
}

public interface ISessionContext : IDisposable
{
	IUnitSnapshot Config { get; }
	SymbolCache2 Output { get; }
	DwarfReader Context { get; }
	DateTime StartTime { get; }
}

internal interface IEditableSetting
{
	bool IsReadOnly { get; }
	string Label { get; set; }
}

internal interface IBuildTargetHost
{
	DebuggerSession Host { get; }
	void SetName(string name);
	bool IsActive { get; }
}

public interface IMemoryRegion
{
	ulong Address { get; }
	string Name { get; }
	uint Size { get; }
}

public interface ICommandSink
{
	void Handle(CommandRequest command);
	void Reset();
}

public interface IProjectSettingsProvider2
{
	ChildItemNode PathInfo { get; }
}

public interface IRegisterMap
{
	int Count { get; }
	/// <summary>
	/// Valid indexes run from 0 up to Count minus 1.
	/// </summary>
	INamed2 GetEntry(int index);
	string Label { get; }
	bool IsAvailable { get; }
}

internal interface IDescriptorFactory
{
	DescriptorObject Create(string name);
}

public interface IStreamProvider
{
	Stream OpenStream();
}

public interface IToolchainDescriptor
{
	string Transform(string input);
	NamePair[] Files { get; }
	PathMapping Settings { get; }
}

public interface IAsyncRunner
{
	/// <summary>
	/// Runs the callback, allowing up to retryCount retries; description names the operation for
	/// reporting.
	/// </summary>
	_ResultType InvokeWithRetry<_ResultType>(IOperationCallback<_ResultType> callback, string description, int retryCount, params string[] args);
}

internal interface IReadinessCheck
{
	bool IsReady();
}

internal interface IWindowCloseRequest
{
	void RequestCloseWindowAndRunProjectAction(Action<IProjectConfiguration> action);
}

public interface TerminalHost
{
	SshConnectionWorker Session { get; }
	string TitleWithUserName { get; }
	ShellQuoting ProvideAnalyzer();
	VirtualTerminalSettings VTSettings { get; }
	bool IsRoot { get; }
}

public interface IStringTransformer2
{
	string Convert(string input);
}

public interface IIndexLookup
{
	int IndexOf(string name);
}

public interface IFrameworkConfiguration
{
	ConfiguredFrameworkSet Frameworks { get; set; }
	Dictionary<string, FrameworkConfigurationEntry> Configurations { get; set; }
}

internal interface IKernelBuildTask
{
	void Prepare(TargetController controller);
	void Compile(IBuildSettingsAccess settings, TargetController buildHost, TargetController targetHost, LinuxKernelCrossCompilationSettings crossCompilation, string directory);
}

public interface IProviderCatalog
{
	ArduinoPackageDownload[] GetProviders();
}

internal interface IProjectValidator
{
	bool IsApplicableTo(VisualGDBProjectSettings2 settings);
}

public interface IBuildGraphService
{
	void Attach(DeploymentPlan plan);
	void Detach(InstallPath path);
	IEnumerable<FileOperationRunner.FileSystemEntry> GetDependencies(InstallPath path, bool recursive);
	InstallPath Clone(InstallPath path);
	FileOperationRunner.RemoteOperation Load(InstallPath path);
	void Initialize(InstallPath path, bool create, bool force = false);
	void Close(InstallPath path);
	FileOperationRunner.DirectoryHandle Open(InstallPath path);
	/// <summary>
	/// Calls callback for changes under path that match filter, descending into subfolders when
	/// recursive is set.
	/// </summary>
	void Subscribe(InstallPath path, string filter, bool recursive, FileOperationRunner.WatchOptions options, Action<FileSystemItem> callback);
	FileOperationRunner.CompositeOperation Compose(InstallPath path);
}

internal interface IEncodingConverter
{
	string Decode(EncodedBuffer buffer, uint offset, char[] chars);
	/// <summary>
	/// state is passed by ref so that a conversion split across calls can carry on from where the
	/// last call stopped.
	/// </summary>
	uint[] Transform(uint[] input, uint start, uint count, ref uint state);
}

public interface IBuildLogHost
{
	IFileModeManager FileModeManager { get; }
	void LogInternalEvent(InternalEvent evt);
	void OnProgressUpdated(ProgressInfo progress);
	void OnWarning(SyncError error);
}

public interface IProjectOptions : IAsyncRunner
{
	HostEntry Items { get; }
	string Translate(string path);
	string Combine(string first, string second);
	bool IsSupported(string name);
}

internal interface ICommandHandler
{
	void Process(SettingsHolderBase settings);
}

public interface IBuildEventListener
{
	void OnProjectBuilt(bool success);
	void IncreaseLineCount();
	void OnBuildStarted();
}

public interface IRegionListProvider
{
	List<OverLineAdornment> GetRegions(ulong address);
	event Action Changed;
}
