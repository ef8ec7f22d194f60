using System;
using VisualGDB;
using VisualGDB.LinuxKernel.Subsystems;
using VisualGDB.Backend.Subsystems.Build.CMake;

/// <summary>
/// The state a kernel project keeps between loads of its code model: the icons and settings it
/// was made with, the handler of its module files, the pane its load events go to, the
/// configuration selected, the code model of the last load and the loader and log of the
/// running one.
/// </summary>
partial class KernelProject
{
	readonly ProjectImageList imageList;

	/// <summary>Set once the constructor has made the file handler and the root node.</summary>
	bool isInitialized;

	/// <summary>Keeps the renames and deletions of module files until a load takes them.</summary>
	readonly KernelModuleFileHandler fileHandler;

	readonly LinuxKernelProjectSubsystemSettings kernelSettings;

	/// <summary>The pane the load events and errors of the project are written to.</summary>
	readonly IScopedLog eventLog;

	IFileSource selectedConfiguration;

	/// <summary>The code model of the last load; null until one loaded.</summary>
	ItemNode.CodeModelHolder projectInfo;

	Exception lastError;

	/// <summary>The running load of the code model; null when none runs.</summary>
	KernelBuildCodeModel codeModelLoader;

	/// <summary>The log of the running load; released on its final event.</summary>
	ICommandOutput buildLog;

	/// <summary>Guards UploadFile against the refresh of the Makefile nodes calling back into it.</summary>
	bool refreshingFilters;

	SccInformation sourceControlInfo;

	/// <summary>Renames of modules and their files go through the module file handler.</summary>
	internal KernelModuleFileHandler ItemManager => fileHandler;

	/// <summary>The source file categories (and their icons) the tree's file nodes are sorted into.</summary>
	internal SourceFileCategoryConfig SourceCategories => imageList.Sources;

	/// <summary>The caption of the project's dialogs and the description of its default configuration.</summary>
	const string KernelTitle = "Linux Kernel";

	/// <summary>
	/// The file-change scope of an edit of several files in progress; file operations made while
	/// it is open share it instead of opening scopes of their own. Null when no such edit runs.
	/// </summary>
	internal System.IDisposable PendingTransaction;
}
