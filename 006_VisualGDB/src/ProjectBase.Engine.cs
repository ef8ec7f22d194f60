using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using GalleRio.CppEngine;
using MeldeTia.Tools;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.CMake;

/// <summary>
/// The engine every project object runs on: its load state (Status), the configurations it
/// offers and the one selected, the root of the tree it shows, the host tree it is shown in, the
/// IDE-level information the build, debug and property pages ask for, and the load/reload
/// cycle (OnLoaded, OnSourceChanged, ForceReload, OnUnloaded, Dispose). The projects fill in how
/// their code model is loaded; the engine keeps the state they publish and tells the tree and the
/// IntelliSense engine about it.
/// </summary>
internal abstract partial class ProjectBase : IDisposable, IClangJalsaVioCompatibleProjectHost
{
	StatusUpdate _Status = new StatusUpdate(BuildState.NotStarted, false);
	protected IProjectNode2 _RootNode;
	ProjectIntelliSense _IntelliSense;
	ITopSourceBarModel _TopSourceBarModel;
	SccInformation _SourceControlInfo;
	bool _Disposed;

	/// <summary>Raised (on the thread that changed it, normally the GUI thread) whenever Status is set.</summary>
	public event EventHandler StatusChanged;

	/// <summary>Raised when the tree gets another root node (RootNode).</summary>
	public event EventHandler RootNodeChanged;

	/// <summary>
	/// The load state of the project. Setting it, even to the same object after changing its
	/// message, tells the tree and the commands that depend on it.
	/// </summary>
	public StatusUpdate Status
	{
		get { return _Status; }
		protected set
		{
			_Status = value ?? new StatusUpdate(BuildState.NotStarted, false);
			StatusChanged?.Invoke(this, EventArgs.Empty);
			NotifyLoadStatusChanged();
		}
	}

	/// <summary>The configurations the project offers to the IDE (Debug, Release, one per board...).</summary>
	public BuildConfigurationSet Configurations { get; protected set; }

	/// <summary>A fixed list of configurations, for projects whose configurations do not change while loaded.</summary>
	public static BuildConfigurationSet CreateConfigurationList<T>(IEnumerable<T> configurations) where T : IFileSource
	{
		return new ConfigurationList(configurations.EnsureNotNull().Where(c => c != null).Cast<IFileSource>().ToArray());
	}

	class ConfigurationList : BuildConfigurationSet
	{
		public ConfigurationList(IFileSource[] items)
		{
			Items = items;
		}

		public IFileSource[] Items { get; }
	}

	IFileSource _SelectedConfiguration;

	/// <summary>
	/// The configuration the project is loaded for: the one the IDE made active
	/// (SetActiveConfiguration), else the first one the project offers.
	/// </summary>
	public virtual IFileSource SelectedConfiguration => _SelectedConfiguration ?? Configurations?.Items?.FirstOrDefault();

	/// <summary>The IDE made another configuration active: the project loads its code model for it.</summary>
	public virtual void SetActiveConfiguration(IFileSource configuration)
	{
		if (ReferenceEquals(_SelectedConfiguration, configuration))
			return;
		_SelectedConfiguration = configuration;
		if (IsLoaded)
			ReloadCodeModel(false);
	}

	/// <summary>The root of the tree the project shows: a loading or error placeholder until a code model is loaded.</summary>
	public IProjectNode2 RootNode
	{
		get { return _RootNode; }
		protected set
		{
			if (ReferenceEquals(_RootNode, value))
				return;
			_RootNode = value;
			RootNodeChanged?.Invoke(this, EventArgs.Empty);
			NotifyLoadStatusChanged();
		}
	}

	/// <summary>The solution the project belongs to, as the host reports it; null when none.</summary>
	public string SolutionFile { get; set; }

	/// <summary>The directory of the project file.</summary>
	public string ProjectDirectory => string.IsNullOrEmpty(ProjectFilePath) ? null : Path.GetDirectoryName(ProjectFilePath);

	/// <summary>Where the project's sources are: by default the directory of the project file.</summary>
	public virtual FilePath ProjectLocation
	{
		get
		{
			string dir = ProjectDirectory;
			if (dir == null)
				return default(FilePath);
			return new FilePath(dir, dir, false);
		}
	}

	/// <summary>
	/// The file system of the machine the project is built on when that is another machine; null
	/// for projects built here. It follows the host of the active context.
	/// </summary>
	public RemoteFileIndex RemoteFileSystem { get; protected set; }

	/// <summary>
	/// Makes RemoteFileSystem follow the build host of a new context: a remote host gets an index
	/// of its files, a local build none.
	/// </summary>
	protected void UpdateRemoteFileSystem(ProjectContext4 context)
	{
		var host = context != null && context.HasValidPrimaryHost ? context.DefaultRemoteHost : null;
		var current = RemoteFileSystem;
		if (host == null)
		{
			RemoteFileSystem = null;
			current?.Dispose();
			return;
		}
		if (current != null && current.UrlPrefix == host.GetURLQualifier("vkrnl"))
			return;
		RemoteFileSystem = new RemoteFileIndex(host);
		current?.Dispose();
	}

	/// <summary>
	/// A path as the build sees it (absolute, relative to the project, or on the build machine)
	/// as a project path: Path keeps the build's form, DisplayPath is where the IDE opens the
	/// file. Paths on a build machine are mapped to the local copy through the directory mappings
	/// of the active context; unmapped ones keep the remote form. A null or empty path gives an
	/// invalid (default) path.
	/// </summary>
	public FilePath GetFilePath(string path)
	{
		if (string.IsNullOrEmpty(path))
			return default(FilePath);

		var context = ActiveContext;
		bool unixPath = path.StartsWith("/");
		if (unixPath && context != null && context.HasValidPrimaryHost)
		{
			string local = null;
			try
			{
				local = context.DirectoryMapping?.GDBSourcePathToLocalSourcePath(path, context.CommandTransformer, true);
			}
			catch (Exception ex)
			{
				Logger.Logger4.LogException(ex, "Failed to map " + path + " to a local path");
			}
			if (local != null)
				return new FilePath(path, local, false);
			string prefix = RemoteFileSystem?.UrlPrefix;
			return new FilePath(path, prefix != null ? prefix + path : path, true);
		}

		string full = path;
		if (!unixPath && !Path.IsPathRooted(path) && ProjectDirectory != null)
			full = Path.GetFullPath(Path.Combine(ProjectDirectory, path));
		return new FilePath(full, full, false);
	}

	/// <summary>The link to the C++ IntelliSense engine; made on first use.</summary>
	public ProjectIntelliSense IntelliSense => _IntelliSense ?? (_IntelliSense = new ProjectIntelliSense(this));

	IClangJalsaVioCompatibleProject IClangJalsaVioCompatibleProjectHost.Project => IntelliSense;

	/// <summary>Language-specific additions (e.g. Arduino sketches) the IntelliSense engine applies to the project's files; none by default.</summary>
	public virtual DomainSpecificLanguageExtension LanguageExtension => null;

	/// <summary>The bar shown above the editor for the project's files (a fix-it offer, a missing package...); null when none.</summary>
	public ITopSourceBarModel TopSourceBarModel
	{
		get { return _TopSourceBarModel; }
		protected set
		{
			if (ReferenceEquals(_TopSourceBarModel, value))
				return;
			var old = _TopSourceBarModel;
			_TopSourceBarModel = value;
			old?.Dispose();
		}
	}

	/// <summary>
	/// Called before the IntelliSense engine is told that the code model changed; projects may
	/// change what the engine does with the files it has open.
	/// </summary>
	public virtual void OnConfigurationInvalidated(ConfigurationInvalidatedProjectArgs e)
	{
	}

	/// <summary>The source control binding of the project, as the IDE's source control provider set it.</summary>
	public virtual SccInformation SourceControlInfo
	{
		get { return _SourceControlInfo; }
		set { _SourceControlInfo = value; }
	}

	/// <summary>
	/// Extra compiler arguments the project passes for one source file (beyond those of its
	/// code model); none by default.
	/// </summary>
	public virtual string[] GetExtraArguments(string sourceFile) => null;

	/// <summary>True when settings edited in memory (view options, per-target settings) have not been saved to the settings file.</summary>
	public bool HasUnsavedChanges { get; protected set; }

	/// <summary>
	/// The IDE-level information a build of the configuration gets: the configuration and
	/// platform names, the solution and the project's own additions.
	/// </summary>
	protected virtual IDELevelProjectInfoForBuilding GetBuildInfo(IFileSource configuration, BuildEventArgs args)
	{
		var info = new IDELevelProjectInfoForBuilding();
		if (UsesCMakeEngine)
		{
			ApplyProjectInfoForBuilding(info, (configuration ?? SelectedConfiguration) as BuildConfiguration);
			ApplyBuildRequest(info, args);
		}
		else
			FillProjectInfo(info, configuration ?? SelectedConfiguration);
		return info;
	}

	/// <summary>The IDE-level information a debug session of the selected configuration gets.</summary>
	public virtual IDELevelProjectInfoForDebugging GetProjectInfoForDebuggingForIDEBackend()
	{
		var info = new IDELevelProjectInfoForDebugging();
		if (UsesCMakeEngine)
		{
			var configuration = SelectedConfiguration as BuildConfiguration;
			ApplyProjectInfoForBuilding(info, configuration);
			ApplyProjectInfoForDebugging(info, configuration, GetStartupTarget(true));
		}
		else
			FillProjectInfo(info, SelectedConfiguration);
		return info;
	}

	/// <summary>The IDE-level information the property pages get for a configuration (null: the selected one).</summary>
	public virtual IDELevelProjectInfoForPropertyEditing GetProjectInfoForPropertyEditing(IFileSource configuration = null)
	{
		var info = new IDELevelProjectInfoForPropertyEditing();
		if (UsesCMakeEngine)
			ApplyProjectInfoForBuilding(info, (configuration ?? SelectedConfiguration) as BuildConfiguration);
		else
			FillProjectInfo(info, configuration ?? SelectedConfiguration);
		return info;
	}

	/// <summary>The fields every kind of IDE-level information shares.</summary>
	protected void FillProjectInfo(IDELevelProjectInfoForBuilding info, IFileSource configuration)
	{
		info.ConfigurationNameOverride = configuration?.Title;
		info.ExplicitPlatformName = configuration?.Description;
		info.SolutionFile = SolutionFile;
	}

	/// <summary>
	/// A context for editing the project's properties: made from its settings file and the
	/// property-editing information of the selected configuration. The caller disposes it.
	/// </summary>
	public virtual ProjectContext3 CreateProjectInfo()
	{
		return new ProjectContext3(ProjectSettings2, null, GetProjectInfoForPropertyEditing(), false, null, DeploymentStage.None, null);
	}

	/// <summary>The name of the configuration the project is loaded for, as the IDE shows it.</summary>
	public virtual string ConfigurationName => SelectedConfiguration?.Title;

	/// <summary>The text the tree shows for a model object of the project.</summary>
	public virtual string GetDisplayName(object item)
	{
		switch (item)
		{
			case null:
				return null;
			case INamedResource named:
				return named.ToString();
			default:
				return item.ToString();
		}
	}

	/// <summary>
	/// The extra files of the project (listed in its settings beside the sources) whose path
	/// ends with the given project item path, with full paths.
	/// </summary>
	public virtual string[] GetMatchingExtraFiles(string projectItemPath)
	{
		var extraFiles = CMakeSettings?.ProjectModeSettings?.ExtraFiles;
		if (extraFiles == null || projectItemPath == null || ProjectDirectory == null)
			return new string[0];
		return extraFiles.Where(f => f != null && f.EndsWith(projectItemPath, StringComparison.InvariantCultureIgnoreCase)).Select(f => Path.Combine(ProjectDirectory, f)).ToArray();
	}

	/// <summary>Called when the context of a load is replaced by the context of a new one, before it is disposed.</summary>
	protected virtual void OnDisposeContext()
	{
		DisposeFileWatcher();
	}

	/// <summary>True between OnLoaded and OnUnloaded: the IDE shows the project.</summary>
	public bool IsLoaded { get; private set; }

	/// <summary>
	/// The IDE has loaded the project (or reopened it). Projects start loading their code model
	/// here; the base marks the project loaded and shows the loading state.
	/// </summary>
	public virtual void OnLoaded()
	{
		if (_Disposed)
			throw new ObjectDisposedException(GetType().Name);
		IsLoaded = true;
		if (UsesCMakeEngine)
		{
			if (Configurations == null)
				Configurations = CreateConfigurationList(GetBuildConfigurations());
			ReloadCodeModel(false);
		}
		else if (Status.State == BuildState.NotStarted)
			Status = new StatusUpdate(BuildState.Loading, new VisualGDB.Common_GUI.WPF.BasicStatusMessage("Loading " + Path.GetFileNameWithoutExtension(ProjectFilePath ?? "project") + "...", -1.0));
	}

	/// <summary>The IDE no longer shows the project (it was unloaded or its solution closed).</summary>
	public virtual void OnUnloaded()
	{
		IsLoaded = false;
		if (UsesCMakeEngine)
		{
			Interlocked.Increment(ref _LoadGeneration);
			DisposeFileWatcher();
		}
	}

	/// <summary>
	/// Something the code model depends on changed (a source, a settings file, the list of
	/// sketch files...). The base tells the IntelliSense engine to read the code model again;
	/// projects also reload what changed.
	/// </summary>
	public virtual void OnSourceChanged()
	{
		_IntelliSense?.Invalidate();
	}

	/// <summary>
	/// Settings the tree of a CMake project depends on changed (virtual folders, view options):
	/// the tree is built again from the loaded code model.
	/// </summary>
	public virtual void RefreshTree(bool reloadCodeModel)
	{
		if (reloadCodeModel || CodeModel == null)
		{
			ReloadCodeModel(false);
			return;
		}
		BuildTargetModel(CodeModel, Status.State == BuildState.Failed, null, LastBuildPaths);
		FileLoader?.Filter(null);
	}

	/// <summary>
	/// The view options of the tree changed: they are kept as unsaved settings and the tree is
	/// built again from the loaded code model.
	/// </summary>
	public virtual void ForceReload()
	{
		HasUnsavedChanges = true;
		if (UsesCMakeEngine)
			RefreshTree(false);
		else
			OnSourceChanged();
	}

	/// <summary>Loads the code model again unless a load is running already.</summary>
	public virtual void RefreshIfNotReady()
	{
		if (Status.State == BuildState.Loading)
			return;
		if (UsesCMakeEngine)
			ReloadCodeModel(false);
		else
			OnSourceChanged();
	}

	public bool IsDisposed => _Disposed;

	/// <summary>
	/// Releases what the project holds: the IntelliSense link, the source bar, the remote file
	/// system and the context of the last load. Projects dispose their own loaders first and then
	/// call the base.
	/// </summary>
	public virtual void Dispose()
	{
		if (_Disposed)
			return;
		_Disposed = true;
		if (IsLoaded)
			OnUnloaded();
		try
		{
			ActiveContext?.Dispose();
		}
		catch (Exception ex)
		{
			Logger.Logger4.LogException(ex, "Failed to dispose the context of " + ProjectFilePath);
		}
		ActiveContext = null;
		TopSourceBarModel = null;
		_IntelliSense?.Dispose();
		_IntelliSense = null;
		RemoteFileSystem?.Dispose();
		RemoteFileSystem = null;
		DisposeFileWatcher();
		StatusChanged = null;
		RootNodeChanged = null;
	}
}
