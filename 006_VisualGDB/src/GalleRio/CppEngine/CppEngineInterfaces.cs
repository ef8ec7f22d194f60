/*
 * Declares the contracts between the C++ language service and the code around it: readers for
 * fonts and colors, project adapters that feed the clang-based jalsavio engine, status objects for
 * display, and helpers that locate remote headers and add include directories. A compatible
 * project supplies its source files and an initial jalsavio profile. Configuration changes and
 * setup progress come back through its events. ICppLanguageService exposes settings, logging,
 * formatting options and status to its callers. Every type here is a struct, enum or interface
 * with no logic of its own.
 */
using GalleRio;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;

namespace GalleRio.CppEngine
{
	/// <summary>
	/// Font is a reference type, so copies of this struct share one Font object while the colors
	/// are copied by value.
	/// </summary>
	public struct OutputWindowVisualSettings { public ColorPair TextColors; public System.Drawing.Font Font; }
	public struct CodeCompletionVisualSettings { 
		public System.Drawing.Font Font;
		public Color ListColor, ListTextColor, SelectedTextBackground, SelectedTextColor;
		public Color ToolTipColor, ToolTipFrame, ToolTipText, HyperlinkColor;
	}

	/// <summary>
	/// OutputWindowVisualSettings and CodeCompletionVisualSettings are structs returned by value,
	/// so a caller holds a copy and must call again to see a changed scheme.
	/// </summary>
	public interface IFontsAndColorsReader
	{
		CodeVisualSettings GetCodeVisualSettings();
		MemoryVisualSettings GetMemoryVisualSettings();
		OutputWindowVisualSettings GetOutputWindowVisualSettings();
		CodeCompletionVisualSettings GetCompletionVisualSettings();
		Color GetThemedColor(Guid guid, string name, bool background);
		bool GetSymbolResultHighlightColors(GalleRio.IntelliSense.HighlightBrushType type, out Color backColor, out Color foreColor);
	}

	/// <summary>
	/// Decides when a file the engine already knows is attached again: never, every time, or only
	/// when its contents changed.
	/// </summary>
	public enum ExistingFileReattachingMode
	{
		None,
		Always,
		/// <summary>The file already exists. The file extension and compilation settings are unchanged, but its elements (e.g header files) have changed</summary>
		IfFilesChanged
	}

	/// <summary>
	/// Names the two formatting backends that a settings snapshot can pick as the default.
	/// </summary>
	public enum CppCodeFormattingEngine { DravidorFormat, ClangFormat }

	/// <summary>
	/// Exposed as a struct property on ICppLanguageService, so changing a field of a received copy
	/// has no effect until the whole value is assigned back.
	/// </summary>
	public struct FormattingEngineSettingsSnapshot
	{
		public CppCodeFormattingEngine DefaultFormattingEngine;
		public bool CheckForClangFormatFiles;
		public bool SynchronizeVSSettings;
	}

	public enum EngineState { Inactive, Active, Error }

	/// <summary>
	/// Projects and RemoteFSProjects are returned as arrays, which are fixed-size lists rather than
	/// live collections, and RefreshStatus is the explicit request for new state.
	/// </summary>
	public interface IObservableLanguageServiceStatus
	{
		object Log { get; }
		void RefreshStatus();
		EngineState State { get; }
		bool ClangEngineIsDefault { get; set; }
		ProjectSnapshot[] Projects { get; }
		IRemoteFSServerStatisticsObject[] RemoteFSProjects { get; }
		string Filter { get; set; }
		bool SuspendLog { get; set; }
	}

	/// <summary>
	/// Derives from INotifyPropertyChanged so that bound views can be told when values such as
	/// Metrics change, for example after RecomputeMetrics.
	/// </summary>
	public interface IRemoteFSServerStatisticsObject : INotifyPropertyChanged
	{
		string ProjectName { get; }
		RemoteFSServerStatisticalMetric[] Metrics { get; }
		CachedDirectorySnapshot[] CachedDirectories { get; }
		void RecomputeMetrics();
	}

	public interface IRemoteFSServerStatisticsProvider
	{
		RemoteFSServerStatisticalMetric[] Metrics { get; }
	}

	public interface IBuildSettingsAccesor
	{
		/// <summary>
		/// Returns the add contexts that apply to the referring file, and one of these is passed to
		/// AddIncludeDirectories.
		/// </summary>
		DiscoveredHeaderDirectoryAddContext[] GetSupportedAddContexts(string referringFile);
		void AddIncludeDirectories(IEnumerable<AutoDiscoveredDirectory> directories, DiscoveredHeaderDirectoryAddContext context);
		IRemoteFileLocator TryCreateRemoteFileLocator();
	}

	/// <summary>
	/// The owner must dispose it. Its status properties are observable so that a view can follow
	/// discovery and repair as they progress.
	/// </summary>
	public interface IRemoteFileLocator : INotifyPropertyChanged, IDisposable
	{
		/// <summary>
		/// Gives the locator the header names it should look for.
		/// </summary>
		void SetMissingHeaderFileList(string[] missingHeaders);
		/// <summary>
		/// The end of a background repair is signalled through BackgroundRepairCompleted.
		/// </summary>
		void RepairSelectedItems(DiscoveredHeaderContainer[] items);
		event EventHandler<BackgroundRepairCompleteEventArgs> BackgroundRepairCompleted;
		string DiscoveryStatus { get; }
		IntelliSenseSetupProgressObject RepairStatus { get; }
		DiscoveredRemoteFilesSummary DiscoveredFiles { get; }
		RemoteFileLocatorHint Hint { get; }
	}

	public interface ICFLAGSDisplayer
	{
		void DisplayFlags(string[] flags);
	}

	public interface IExtraSuggestedHeaderProvider
	{
		SuggestedHeaderFile[] GetSuggestedHeaderFiles(string sourceFile, string alreadyTypedDirectory);
	}

	/// <summary>
	/// Project that can feed the clang-based jalsavio engine; Initialize is called first.
	/// </summary>
	public interface IClangJalsaVioCompatibleProject : IDisposable
	{
		void Initialize(CFLAGSFilters filters, Dictionary<string, bool> supportedExtensions);
		string GetCodeDatabaseDirectory(string solutionDir, string suggestedDirectoryName);
		SourceFileCollection GetAllSourceFiles();
		JalsaVioProfile BuildInitialJalsaVioProfile();
		event EventHandler<ConfigurationInvalidatedProjectArgs> IntelliSenseConfigurationChanged;
		IntelliSenseSetupProgressObject IntelliSenseSetupStatus { get; }
		event Action<IntelliSenseSetupProgressObject> BackgroundSetupStatusUpdated;
		void CheckForChanges(bool foundHighLevelChanges);
		object RemoteFSAccessor { get; }
		/// <summary>
		/// Typed as object so the IDE-level data stays opaque, matching the object IDELevelInfo
		/// parameter of IProjectArgumentExtractor.AccessJalsaVioSettings.
		/// </summary>
		object TryCollectIDELevelInfo();
		DomainSpecificLanguageExtension LanguageExtension { get; }
		ITopSourceBarModel TopSourceBarModel { get; }
	}

	public interface IClangJalsaVioCompatibleProjectHost
	{
		IClangJalsaVioCompatibleProject Project { get; }
	}

	/// <summary>
	/// Central service facade offering compiler flag filters, logging, formatting and clang-format
	/// options, status, code annotations and the code jump limit.
	/// </summary>
	public interface ICppLanguageService
	{
		CFLAGSFilters GetCFLAGSFilters();
		void ReportLogLine(bool isError, string line);
		bool EnableHeaderDiscovery { get; set; }
		bool SynchronizeClangFormatSettings { get; set; }
		FormattingEngineSettingsSnapshot FormattingEngineSettings { get; set; }
		bool IsMainClangFormatSettingsFile(string path);
		IObservableLanguageServiceStatus ObservableStatus { get; }
		void ReparseActiveSourceFileAfterBuild();
		object GetDefaultCodeAnalyzerSettingsForProject(string projectPath);
		object CodeAnnotationManager { get; }

		bool ReplaceBackendForRenamedFile(string oldPath, string newPath);

		IGlobalTopBarModelProvider GlobalTopBarModelProvider { get; set; }

		/// <summary>
		/// Read-only limit on code jump relations, so callers cannot change it through this
		/// interface.
		/// </summary>
		int CodeJumpsRelationLimit { get; }

		KeyValuePair<string, string>[] GetBuiltinFormattingStyles();
		void LogException(Exception ex, string info);

		string CodeDBSubfolderName { get; }
		IFontsAndColorsReader FontsAndColors { get; }
		string LastKnownActiveDocument { get; }
		string GetAnnotatedKeywords();
		void EditGlobalSettings();
		void DoNotShowCodeExplorerAtStartup();
	}
}
