using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using MeldeTia.Tools;
using VisualGDB;
using VisualGDB.Backend.AdvancedProjectHelpers;
using VisualGDB.Backend;
using VisualGDB.Backend.Subsystems;
using VisualGDB.ProjectEngine;
using AddNewProjectItemWindow = VisualGDB.Common_GUI.WPF.AddNewProjectItemWindow;

/// <summary>
/// What the project engine does for its projects' trees and commands: opening files, the
/// scopes that follow file renames and deletions to the build machine and the editor, the
/// device terminal, waiting for the code model before a build, the up-to-date check and the
/// item templates of the Add New Item window.
/// </summary>
internal abstract partial class ProjectBase
{
	/// <summary>The file the last successful build of a context leaves in its directory.</summary>
	const string LastBuildSucceededFile = "LastBuildSucceeded.txt";

	/// <summary>Opens a file of the project in the editor.</summary>
	public void OpenFile(SourcedPath file, bool activate)
	{
		if (string.IsNullOrEmpty(file.Path))
			return;
		HostHelpers.AppServices.ProjectRegistry?.OpenFile(file.Path);
		if (activate)
			FileLoader?.Select(file, true);
	}

	/// <summary>
	/// A new context was made for a load of the project, writing to the given log: the remote
	/// file system follows its build host and the log records what is loaded.
	/// </summary>
	protected virtual void AttachBuildLog(ProjectContext4 context, ICommandOutput output)
	{
		UpdateRemoteFileSystem(context);
		if (context == null || output == null)
			return;
		string configuration = SelectedConfiguration?.Title;
		output.Log("Loading " + Path.GetFileName(ProjectFilePath) + (configuration == null ? "" : " (" + configuration + ")") + " in " + context.BuildDirectory);
	}

	/// <summary>
	/// Opens the project settings (or, with a file name, those of another settings file of the
	/// project) for editing; showAllPages opens them without preselecting the last page.
	/// </summary>
	public void ConfigureInternal(string settingsFile, bool showAllPages)
	{
		if (showAllPages)
			VisualGDB.Common_GUI.CommonGUIPreferences.Instance.LastSelectedPageName = null;
		HostHelpers.AppServices.ProjectRegistry.ExecuteProjectProperties(settingsFile ?? ProjectFilePath);
	}

	/// <summary>Opens the terminal of the device the project runs on, as its settings describe it.</summary>
	public virtual void OpenDeviceTerminal()
	{
		try
		{
			var settings = ProjectSettings2 ?? throw new Exception("The project has no settings file");
			var terminal = settings.DeviceTerminalSettings ?? throw new Exception("No device terminal is configured for " + Path.GetFileName(ProjectFilePath) + ". Please set it up on the project properties.");
			HostHelpers.AppServices.ProjectRegistry.ConfigureTerminal(terminal, settings, Path.GetFileNameWithoutExtension(ProjectFilePath), ActiveContext?.CommandTransformer);
		}
		catch (Exception ex)
		{
			MessageDialogs.ReportUnhandled(ex, true);
		}
	}

	/// <summary>
	/// Called before a build: waits until a running load of the code model ends, so the build
	/// uses the flags of the current model. A signalled stopSignal cancels the build.
	/// </summary>
	public virtual void WaitForCodeModel(VirtualProjectBuildType buildType, IFileSource configuration, IBuildOutputSink output, WaitHandle stopSignal, BuildEventArgs args)
	{
		if (Status.State != BuildState.Loading)
			return;
		output?.WriteLine("Waiting for " + Path.GetFileName(ProjectFilePath) + " to finish loading...", OutputLineType.Raw);
		while (Status.State == BuildState.Loading)
		{
			if (stopSignal != null ? stopSignal.WaitOne(100) : false)
				throw new OperationCanceledException();
			if (stopSignal == null)
				Thread.Sleep(100);
		}
	}

	/// <summary>
	/// True when nothing needs building: the last build of the loaded context succeeded and no
	/// source of the code model and no settings file changed after it.
	/// </summary>
	public virtual bool IsUpToDate(bool building, IFileSource configuration)
	{
		var context = ActiveContext;
		if (context?.BuildDirectory == null)
			return false;
		string marker = Path.Combine(context.BuildDirectory, LastBuildSucceededFile);
		if (!File.Exists(marker))
			return false;
		DateTime built = File.GetLastWriteTimeUtc(marker);
		var inputs = IntelliSense.GetAllSourceFiles().Keys.Concat(new[] { ProjectFilePath });
		foreach (var file in inputs)
		{
			if (file == null || !File.Exists(file))
				continue;
			if (File.GetLastWriteTimeUtc(file) > built)
				return false;
		}
		return true;
	}

	/// <summary>
	/// The templates of the Add New Item window for an item of the project (context is the
	/// target or folder it is added to): source and header files.
	/// </summary>
	public virtual void AddNewItemTemplates(object context, List<AddNewProjectItemWindow.Item> items)
	{
		items.Add(new AddNewProjectItemWindow.Item { Name = "C++ Source File", FileNameBase = "Source.cpp", Type = AddNewProjectItemWindow.ItemType.GenericFile });
		items.Add(new AddNewProjectItemWindow.Item { Name = "C Source File", FileNameBase = "Source.c", Type = AddNewProjectItemWindow.ItemType.GenericFile });
		items.Add(new AddNewProjectItemWindow.Item { Name = "Header File", FileNameBase = "Header.h", Type = AddNewProjectItemWindow.ItemType.GenericFile });
	}

	/// <summary>
	/// Adds parsers for the output of the project's own tools to the build log of the project.
	/// The sink itself parses what the toolchain prints (GCC, ld, Keil, IAR...), so projects that
	/// run no tools of their own add nothing.
	/// </summary>
	protected virtual void RegisterOutputParsers(BuildLogSink sink)
	{
		if (sink == null)
			throw new ArgumentNullException(nameof(sink));
	}

	/// <summary>
	/// The virtual folder tree a target shows its sources in. The base keeps it in the target's
	/// settings (TargetSpecificSettings), made on demand with autoCreate; projects that keep
	/// their folders elsewhere override this. Returns false when the target has no folders of
	/// that kind.
	/// </summary>
	public virtual bool TryGetVirtualFolder(INamedResource target, FolderType type, out VirtualSourceFolder folder, bool autoCreate = false)
	{
		folder = null;
		if (!(target is ProjectModel.BuildTarget buildTarget) || CMakeSettings == null)
			return false;
		if (type == FolderType.UnitTests && !IsUnitTestTarget(buildTarget))
			return false;

		string key = CMakeTargetItem.TargetNameOrEmpty(buildTarget);
		if (!TargetSpecificSettings.TryGetValue(key, out var settings))
		{
			if (!autoCreate)
				return false;
			TargetSpecificSettings[key] = settings = new VisualGDB.Backend.Subsystems.Build.CMake.CMakeBuildSubsystemSettings.CMakeTargetSpecificSettings { TargetID = key };
		}
		folder = settings.RootVirtualSourceFolder;
		if (folder == null && autoCreate)
			folder = settings.RootVirtualSourceFolder = new VirtualSourceFolder();
		return folder != null;
	}

	/// <summary>
	/// The path of a folder node: where the folder is on disk as the project sees it. Projects
	/// that place folders of a target elsewhere override this.
	/// </summary>
	public virtual FilePath GetFolderPath(string fullPath, INamedResource target, object parentFolder) => GetFilePath(fullPath);

	/// <summary>
	/// A scope for renaming a file of the project: when it ends (after the file was renamed on
	/// disk) the editor and the IntelliSense engine follow the rename and the tree is refreshed.
	/// </summary>
	public IDisposable CreateRenameScope(string oldPath, string newPath) => new FileChangeScope(this, PathTransform.None, new[] { oldPath }, newPath);

	/// <summary>
	/// A scope for files of the project changed on disk: when it ends, new files (ToRemote) are
	/// copied to the build machine of a remote project, and for deleted files (Delete) the tree
	/// and the IntelliSense engine are refreshed.
	/// </summary>
	public IDisposable CreatePathScope(PathTransform transform, string[] files) => new FileChangeScope(this, transform, files, null);

	sealed class FileChangeScope : IDisposable
	{
		readonly ProjectBase _Project;
		readonly PathTransform _Transform;
		readonly string[] _Files;
		readonly string _NewPath;
		bool _Done;

		public FileChangeScope(ProjectBase project, PathTransform transform, string[] files, string newPath)
		{
			_Project = project;
			_Transform = transform;
			_Files = files.EnsureNotNull().Where(f => f != null).ToArray();
			_NewPath = newPath;
		}

		public void Dispose()
		{
			if (_Done)
				return;
			_Done = true;

			if (_NewPath != null)
			{
				foreach (var file in _Files)
					HostHelpers.AppServices.ProjectRegistry?.GetLanguageService()?.ReplaceBackendForRenamedFile(file, _NewPath);
			}
			else if (_Transform == PathTransform.ToRemote)
				CopyToBuildMachine();

			_Project.FileLoader?.Filter(null);
			_Project.OnSourceChanged();
		}

		void CopyToBuildMachine()
		{
			var context = _Project.ActiveContext;
			if (context == null || !context.HasValidPrimaryHost)
				return;
			foreach (var file in _Files)
			{
				string remote = context.DirectoryMapping?.LocalSourcePathToGDBSourcePath(file, context.CommandTransformer, false);
				if (remote == null)
					throw new Exception("Don't know where to copy " + file + " on " + context.DefaultRemoteHost?.HostName + ". Please check the directory mappings of the project.");
				if (!context.DefaultHostContext.UploadPair(remote, file))
					throw new Exception("Failed to copy " + file + " to " + remote);
			}
		}
	}
}
