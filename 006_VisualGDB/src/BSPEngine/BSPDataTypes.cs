/*
 * Declares plain data structs, enums, delegates and interfaces across three namespaces, with no
 * method bodies, so all behaviour comes from implementations of the interfaces. SDK and project
 * importers are given a host or service interface (ISDKImportHost, IProjectImportService) exposing
 * file, prompt, warning and tool-location operations, and they return result structs such as
 * ImportedExternalSDK or MCUDefinitionFromProject. Reconfiguration passes a
 * ProjectReconfigurationContext into GetToolLaunchInfo, whose ReconfigurationToolInvocation pairs
 * a command line with a Finalizer delegate. The flag enums use distinct powers of two so their
 * members can be OR-ed together.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.IO;
using System.Xml.Serialization;
using MeldeTia;
using Dravidor;
using GetArg = System.Func<object, string>;
using BSPEngine.AdvancedPackages;
using System.Threading;
using BSPEngine.Tracing;

namespace BSPEngine
{
	public delegate bool SearchFilter(object arg, string filter);

	public interface ITCPPortAllocator : IDisposable
	{
		int AllocateUnusedTCPPort(string variableName);
		int AllocateUnusedTCPPort(string variableName, int preferredPort);
	}

	public enum RemoteToolMode
	{
		Auto,
		LocateManually,
	}

	public interface IWarningSink
	{
		void LogWarning(string warning);
	}

	public delegate string[] RunGCCWithEmptyInput(string arguments);

	public interface ISDKImportHost
	{
		IWarningSink WarningSink { get; }
		string GetDefaultDirectoryForImportedSDKs(string target);
		void DeleteDirectoryRecursively(string directory);
		void ExtractZIPFile(string zipFile, string targetDirectory);
		bool AskWarn(string text);
		MCUDefinition TryParseSVDFile(string fullPath, string deviceName);
	}

	public struct ImportedSDKLocation
	{
		public string Directory;
		public string OriginallySelectedFile;
	}

	public interface ISDKImporter
	{
		string Name { get; }
		string UniqueID { get; }
		string CommandName { get; }
		string OpenFileFilter { get; }
		string Target { get; }

		ImportedExternalSDK GenerateBSPForSDK(ImportedSDKLocation location, ISDKImportHost host);
		bool IsCompatibleWithToolchain(LoadedToolchain toolchain);
	}

	public struct ImportedExternalSDK
	{
		public string Directory;
		public string BSPID;
	}

	public interface IProjectImportService
	{
		IBasicGUIService GUI { get; }
		IBasicLoggingService Logger { get; }
		IVariableExpander CreateVariableExpander(Dictionary<string, string> dictionary, VariableExpansionSyntax syntax);
		ProjectImporterInvocationContext Context { get; }
		string GetTemporaryFileName();
		string LocateTool(ProjectReconfigurationTool tool);
	}

	public struct ProjectImportParameters
	{
		public string ProjectFile;
	}

	public struct VirtualFileSnapshot
	{
		public string RelativePath;
	}

	public struct MCUDefinitionFromProject
	{
		public MCU MCU;
		public ImportedExternalProject.VirtualDirectory VirtualFolderStructure;
	}

	public enum ProjectReconfigurationReason
	{
		CreateNewProject,
		RegenerateFiles,
		EditConfigurationInteractively
	}

	public struct ProjectReconfigurationContext
	{
		public ProjectReconfigurationReason Reason;
		/// <summary>
		/// In a default instance Reason is CreateNewProject (value 0) and both strings are null.
		/// </summary>
		public string ProjectFile, DeviceID;
	}

	public struct ReconfigurationToolInvocation
	{
		public string Title;
		public CommandLineToolLaunchInfo CommandLine;
		/// <summary>
		/// ThreadStart takes no arguments and returns nothing, so anything the finalizer produces
		/// has to surface through captured state or side effects.
		/// </summary>
		public ThreadStart Finalizer;
	}


	public struct ReconfigurableProjectImportParameters
	{
		public string ProjectFile;
		public string TargetSubdirectory;
	}

	public interface IReconfigurableProjectImporter : IExternalProjectImporter
	{
		MCUDefinitionFromProject GenerateMCUDefinitionFromProject(ReconfigurableProjectImportParameters parameters, IProjectImportService service);
		ProjectReconfigurationTool[] ReconfigurationTools { get; }
		ReconfigurationToolInvocation GetToolLaunchInfo(IProjectImportService service, ProjectReconfigurationContext context);
		MCU[] LoadMCUList(IProjectImportService service);
		string[] LocateTargetSubdirectories(IProjectImportService service, ProjectReconfigurationContext context);
	}

	public enum ProjectImporterInvocationContext
	{
		Wizard,
		ProjectUpdate,
		AdvancedProjectLoad,
		ManualReconfiguration
	}

	public enum VariableExpansionSyntax
	{
		/// <summary>
		/// As the only member, Makefile is also the zero default of this enum.
		/// </summary>
		Makefile,
	}

	public interface IVariableExpander
	{
		string ExpandVariables(string str);
	}

	/// <summary>
	/// Each flag is a distinct power of two, so they combine: IsDefaultFLASH |
	/// NoSoftwareBreakpoints is 6, and (flags &amp; IsDefaultFLASH) != 0 tests that one bit
	/// whatever else is set.
	/// </summary>
	[Flags]
	public enum MCUMemoryFlags
	{
		None = 0,
		HideInMemoryExplorer = 1,

		IsDefaultFLASH = 2,

		/// <summary>
		/// This value instructs the engine not to try inserting software breakpoints into this memory range.
		/// </summary>
		NoSoftwareBreakpoints = 4,


	}

	public struct VendorSampleConfiguration
	{
		public string[] Frameworks;
		public VisualGDBProjectHelpers.PropertyDictionary Configuration;
		public VisualGDBProjectHelpers.PropertyDictionary MCUConfiguration;
	}

	public interface ILoadProgressReporter : IDisposable
	{
		void ReportTaskCompletion(bool successful);
		/// <summary>
		/// Progress and its maximum are long, so totals above int.MaxValue fit; additionalInfo may
		/// be omitted and is then null.
		/// </summary>
		void ReportTaskProgress(long progress, long maxProgress, string additionalInfo = null);
		void AppendLogLine(string text);

		void ReportException(Exception ex);

		/// <summary>
		/// IsAborted lets callers poll for an abort, while the Aborted event notifies subscribers
		/// of it.
		/// </summary>
		bool IsAborted { get; }

		event ThreadStart Aborted;
		event ThreadStart Disposed;

	}


}

namespace BSPEngine.AdvancedPackages
{
	/// <summary>
	/// Invalid is 0, so a zero-initialised AdvancedPackageSummary reports Invalid until Type is
	/// set.
	/// </summary>
	public enum AdvancedPackageType
	{
		Invalid,
		BSP,
		EDP,
		EFP,
		TestFramework,
		ToolchainSource,
		Auxiliary
	}

	[Flags]
	public enum AdvancedPackageFlags
	{
		None,
		IsUpdate = 1,
	}

	public struct AdvancedPackageSummary
	{
		public AdvancedPackageType Type;
		public string Name;
		public string ID;
		public string Version;
		public string InstallationSubfolder;
		public int MaximumPathLength;
		public long RequiredDiskSpace;
		public AdvancedPackageFlags Flags;
	}

	/// <summary>
	/// Invalid is 0 and the next members take 1 through 6 implicitly; End is pinned at 100, so up
	/// to 93 commands can be inserted before it without changing its value.
	/// </summary>
	public enum AdvancedPackageCommand
	{
		Invalid,
		CreateSubdirectory,
		GoToParentDirectory,
		CheckFile,
		InstallFile,
		InstallAndGzipFile,
		HardlinkFile,
		End = 100,
	}



}

namespace BSPEngine.Eclipse
{
	/// <summary>
	/// Members are powers of two and combine, e.g. CCompiler | CPPLinker is 9.
	/// </summary>
	[Flags]
	public enum EclipseTool
	{
		None = 0,
		CCompiler = 1,
		CPPCompiler = 2,
		CLinker = 4,
		CPPLinker = 8,
	}

	/// <summary>
	/// Both flags can be set at once, giving 3.
	/// </summary>
	[Flags]
	public enum PathTranslationFlags
	{
		None = 0,
		AddExtraComponentToBaseDir = 1,
		ReturnEvenIfMissing = 2,
	}
}
