/*
 * Declares contracts that other code implements, covering memory reads and writes, build events,
 * project settings, terminal hosting, encoding and path translation. The interfaces hold only
 * member signatures, so every behaviour, including any required call order, comes from the
 * implementers. Several extend other interfaces; IPathResolver2, for instance, also requires
 * IDisposable, so whoever owns one is responsible for disposing it.
 */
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
	/// Callers that omit force pass false; the byte count is an int, unlike the 64-bit address.
	/// </summary>
	byte[] Read(ulong address, int size, bool force = false);
	void Write(ulong address, byte[] data);
	/// <summary>
	/// Takes a separate size next to data; nothing in the signature ties that size to data.Length.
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

/// <summary>
/// The constraint requires _Statement to derive from StatementBase, and CreateStatement receives a
/// StatementFactory built on the same two type arguments.
/// </summary>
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
	/// <summary>
	/// Subscribers held by the Traced event stay reachable for as long as the sink itself is
	/// reachable.
	/// </summary>
	event EventHandler<TraceEventArgs> Traced;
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

public interface IProjectSettingsProvider2
{
	ChildItemNode PathInfo { get; }
}

public interface IRegisterMap
{
	int Count { get; }
	INamed2 GetEntry(int index);
	string Label { get; }
	bool IsAvailable { get; }
}

internal interface IDescriptorFactory
{
	ProgressInfo2 Create(string name);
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

internal interface IReadinessCheck
{
	bool IsReady();
}

internal interface IWindowCloseRequest
{
	/// <summary>
	/// The action receives an IProjectConfiguration; when it runs relative to the close is left to
	/// the implementer.
	/// </summary>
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
	/// <summary>
	/// Both properties have setters, so callers can replace the whole set or map, not just edit its
	/// contents.
	/// </summary>
	ConfiguredFrameworkSet Frameworks { get; set; }
	Dictionary<string, ConfiguredFrameworkSet> Configurations { get; set; }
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

internal interface IEncodingConverter
{
	string Decode(EncodedBuffer buffer, uint offset, char[] chars);
	/// <summary>
	/// state is passed by ref, so the implementer can update the caller's variable; start and count
	/// are unsigned.
	/// </summary>
	uint[] Transform(uint[] input, uint start, uint count, ref uint state);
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
	/// <summary>
	/// Changed is a parameterless Action event, so listeners learn only that something changed and
	/// would call GetRegions to see what.
	/// </summary>
	event Action Changed;
}
