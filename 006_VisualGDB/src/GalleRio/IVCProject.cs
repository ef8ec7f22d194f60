/*
 * Collects contracts for project automation, background memory access, code maps, smart tags and
 * symbol caches. A memory read returns an operation object, which the caller starts or runs
 * synchronously and then reads for Result, ByteStates and Address. Code map commands work inside a
 * transaction taken from a code map window and ended with Complete. Symbol caches are updated
 * inside a disposable scope that is also completed. Smart tag backends and managers attach to each
 * other and exchange static tags, plus dynamic tags placed by span.
 */
using LanlaLix.Logic;
using GalleRio.CppEngine;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Media;

namespace GalleRio
{
	/// <summary>
	/// Keys one container file in the symbol cache by its path, timestamp and size.
	/// </summary>
	public struct SymbolContainerInfo
	{
		public string Path;
		public int Timestamp;
		public long Size;
	}

	/// <summary>
	/// Returned by ISymbolCacheFile.BeginUpdating. Add entries, then call Complete; the scope is
	/// also disposable.
	/// </summary>
	public interface ISymbolCacheUpdateScope : IDisposable
	{
		void AddSymbolEntry(SymbolContainerInfo container, string[] symbols);
		void Complete();
	}
	public interface ISymbolCacheFile : IDisposable
	{
		/// <summary>
		/// Reverse lookup from a symbol name to the containers that provide it.
		/// </summary>
		SymbolContainerInfo[] LookupContainersProvidingSymbol(string symbol);
		ISymbolCacheUpdateScope BeginUpdating();
		SymbolContainerInfo[] ContainedSymbols { get; }
	}

	/// <summary>
	/// Receives the extension already lower-cased, so a filter needs no case handling.
	/// </summary>
	public delegate bool ExtensionFilter(string lowercaseExtension);
	public interface IVCProject //the parent (lowest) interface making an object available through automation, and covering the properties which need to be shared across IVCProject implementation sites
	{
		string Name { get; }
		string FullPath { get; }

		#region Configuration and platform management
		IVCConfiguration[] Configurations { get; }
		IMakeConfiguration AddMakeConfiguration(IMakeConfiguration baseConfig, string newName);
		IMSBuildConfiguration AddMSBuildConfiguration(string newName);
		/// <summary>
		/// Adds a platform, makes sure each named configuration exists for it and returns the
		/// MSBuild configurations.
		/// </summary>
		IMSBuildConfiguration[] AddNewPlatformAndEnsureConfigurations(string platformName, params string[] configurationNames);
		#endregion

		#region References to other projects
		string[] ReferencedProjectFullPaths { get; }
		object Object { get; }
		#endregion

		#region File API
		IProjectFile TryGetFileByName(string name); //not expected to be performance critical
		IProjectFile[] AllFileObjects { get; }
		IProjectFolder RootPseudofolder { get; }
		void AddProjectReference(IVCProject newPrj);
		#endregion
	}

	/// <summary>
	/// Extends async reads with a synchronous write, break-in, watch and navigation requests.
	/// ContentsInvalidated tells viewers that earlier reads may be out of date.
	/// </summary>
	public interface IBackgroundMemoryAccessor : ISimpleBackgroundMemoryReader
	{	event EventHandler ContentsInvalidated;

		void WriteSync(ulong address, byte[] bytes, bool useLiveEngine);
		void RequestBreakIn(string message);
		void AddToVisualWatch(ulong start, int count, MemoryWindowDataWidth dataWidth, MemoryWindowDataFormat dataFormat);
		void AddToLiveVariables(ulong start, MemoryWindowDataWidth dataWidth, MemoryWindowDataFormat dataFormat);
		void GoToLocation(AnnotatedMemoryRegion annotation);
	}

	public interface IBackgroundMemoryAccessorEx : IBackgroundMemoryAccessor, ISimpleBackgroundMemoryReader
	{
		ulong EvaluateAddressExpression(string expr, bool takeAddressMode);
		bool IsContentsReadable(bool useLiveMode);
		event EventHandler ContentsReadableChanged;
		event EventHandler SessionExiting;
		bool SupportsLiveMode { get; }
		bool SupportsAnnotation { get; }
		/// <summary>
		/// number selects which memory window's preferences are read or written.
		/// </summary>
		MemoryWindowPreferences GetPreferences(int number);
		void SetPreferences(int number, MemoryWindowPreferences value);
		int AddressSizeInBytes { get; }
		string AnnotateAddress(ulong start);
	}

	public interface ISimpleBackgroundMemoryReader
	{
		IMemoryReadOperation ReadAsync(ulong address, int byteCount, bool useLiveEngine, bool retrieveRegionAnnotations);
	}

	/// <summary>
	/// State values returned per byte in IMemoryReadOperation.ByteStates.
	/// </summary>
	public enum EditableByteState { Loading, Inaccessible, Changed, Normal, Missing, Blank }

	/// <summary>
	/// Returned by ISimpleBackgroundMemoryReader.ReadAsync. Start and RunSynchronously are the two
	/// ways to run it, and Cancel stops it.
	/// </summary>
	public interface IMemoryReadOperation
	{
		void Start();
		event EventHandler Done;
		byte[] Result { get; }
		ulong Address { get; }
		/// <summary>
		/// Together with Address and RequestedLength, this relates Result to the range that was
		/// asked for.
		/// </summary>
		int SkippedBytes { get; }
		int RequestedLength { get; }
		/// <summary>
		/// A free slot where the caller keeps its own data with the operation.
		/// </summary>
		object Tag { get; set; }
		AnnotatedMemoryRegion[] RegionAnnotations { get; }
		void Cancel();
		EditableByteState[] ByteStates { get; }
		void RunSynchronously();
	}

	public interface ITraceDataViewBase
	{
		string RelatedTraceFile { get; }
		string PersistentViewID { get; }
		string WindowTitle { get; }
	}

	/// <summary>
	/// Start and End bound a text span that is classified as Class.
	/// </summary>
	public struct MEFClassInfo
	{
		public int Start, End;
		public string Class;
	}

	public interface IMEFColorBackend
	{
		void ReportMEFColors(LineColorizedArgs args);
	}

	public delegate bool CodeMapGoToHandler(ICodeMapNode[] nodes);
	public enum CodeMapNodeType
	{	Unknown,
		Method,
		Type,
		Data
	}
	public enum CodeMapLinkType { Unknown, Calls, Contains, InheritsFrom, ReferencesData, Overrides, Implements }
	/// <summary>
	/// SupportedNodeTypes lists the node types the command applies to. Invoke does the work inside
	/// a transaction and reports through progress, and Abort stops it.
	/// </summary>
	public interface ICodeMapCommand
	{
		CodeMapNodeType[] SupportedNodeTypes { get; }
		string GetName(ICodeMapNode[] selectedNodes);
		void Invoke(ICodeMapTransaction transaction, ICodeMapProgress progress);
		void Abort();
		string ProgressOpName { get; }
	}
	public interface ICodeMapProgress
	{
		void ReportProgress(string text, double progress);
	}
	public interface ICodeMapProvider
	{
		ICodeMapWindow CreateOrGetCodeMapForCurrentProject();
		void SetEntityAtCursorLocation(string selectedEntityId);
	}

	/// <summary>
	/// FindNode looks up an existing node and CreateNode makes one for a new unique ID.
	/// CreateLinkIfMissing skips a link that already exists.
	/// </summary>
	public interface ICodeMapTransaction
	{
		ICodeMapNode[] SelectedNodes { get; }
		ICodeMapNode FindNode(string uniqueId);
		ICodeMapNode CreateNode(string uniqueId);
		void CreateLinkIfMissing(ICodeMapNode sourceNode, ICodeMapNode destNode, CodeMapLinkType linkType);
		void SetInfoText(string text);
		ICodeMapNode[] GetAllGraphNodes();
	}
	/// <summary>
	/// Transaction owned by the caller that began it, ended through Complete.
	/// </summary>
	public interface IOwnedCodeMapTransaction : ICodeMapTransaction
	{
		void Complete();
	}

	public interface ICodeMapWindow
	{
		IOwnedCodeMapTransaction BeginTransaction();
	}

	public interface ICodeMapNode
	{
		Guid LanguageID { get; set; }
		string Name { get; set; }
		string Description { get; set; }
		string IDForLocationSearches { get; set; }
		CodeMapNodeType Type { get; set; }
		string UniqueID { get; }
	}

	/// <summary>
	/// One setting value scoped to a named configuration.
	/// </summary>
	public struct ConditionalSetting
	{
		public string ConfigurationName;
		public string SettingName, SettingValue;
	}

	public interface IProjectFile
	{
		string FullPath { get; }
		void ExcludeFromBuild(string configurationName, bool exclude); //passing NULL means all configurations
		string ExpandMacros(string configurationName, string expr);
		bool IsExcludedFromBuild(string configurationName);
		string ItemType { get; set; }
		void ReplaceRelativePath(string newRelativePath);
		string GetCustomPropertyValue(string cfgName, string propertyName);
	}

	/// <summary>
	/// Makefile-style configuration with build, clean and rebuild commands, plus include paths,
	/// forced includes and preprocessor definitions held as strings.
	/// </summary>
	public interface IMakeConfiguration : IVCConfiguration
	{	string BuildCommand { get; set; }
		string CleanCommand { get; set; }
		string MainExecutable { get; set; }
		string RebuildCommandLine { get; set; }
		string IncludePaths { get; set; }
		string ForcedIncludes { get; set; }
		string PreprocessorDefinitions { get; set; }
	}

	/// <summary>
	/// Tag placed at a fixed InitialOffset and InitialLength. TagRemoved reports when it goes away.
	/// </summary>
	public interface IStaticSmartTag : IUniversalSmartTag
	{
		int InitialOffset { get; }
		int InitialLength { get; }
		event EventHandler TagRemoved;
	}

	public interface IUniversalSmartTag : IDisposable
	{
		System.Collections.Generic.IEnumerable<IUniversalSmartTagAction> Actions { get; }
		bool IsEphemeral { get; }
	}

	/// <summary>
	/// NestedActions lets an action hold child actions.
	/// </summary>
	public interface IUniversalSmartTagAction
	{	void Invoke();

		bool Enabled { get; }
		string Text { get; }
		System.Drawing.Image Image { get; }
		IUniversalSmartTagAction[] NestedActions { get; }
	}

	/// <summary>
	/// A span given as a start offset and a length, used to place dynamic tags.
	/// </summary>
	public struct FlatSpan
	{
		public int Start;
		public int Length;
	}

	/// <summary>
	/// Backend side of the tag pair. A manager attaches through AttachProvider and is reported to
	/// through IUniversalSmartTagManager. Static tags are set as a group, and dynamic tags are
	/// added, moved or removed one at a time.
	/// </summary>
	public interface IUniversalSmartTagBackend
	{
		void AttachProvider(IUniversalSmartTagManager provider);
		void DetachProvider();
		void SetStaticTags(System.Collections.Generic.IEnumerable<IStaticSmartTag> tags);
		void RemoveDynamicTag(IUniversalSmartTag tag);
		void AddDynamicTag(IUniversalSmartTag tag, FlatSpan span);
		void UpdateDynamicTag(IUniversalSmartTag tag, FlatSpan newSpan, bool hidden);
	}

	public interface IUniversalSmartTagBackendClient
	{
		/// <summary>
		/// Hands a backend to the client.
		/// </summary>
		void OnBackendAvailable(IUniversalSmartTagBackend backend);
	}
}
