using System;
using System.Collections.Generic;
using System.Linq;
using VisualGDB;
using VisualGDBExtensibility;
using VisualGDBProjectHelpers;

/// <summary>
/// The part of the session that needs the launch options and the project backend: the project
/// context made from the settings, the backend's session controller that starts gdb, the source
/// path mapping and the language engines the backend brings.
/// </summary>
public partial class DebugSession
{
	/// <summary>
	/// A language engine of the session with the state its stack frame filter keeps.
	/// </summary>
	public class Tweaker
	{
		public IHighLevelLanguageEngine Extension;
		public object State;
	}

	public readonly GDBSessionLaunchOptions LaunchOptions;
	internal readonly ProjectContext4 Project;
	readonly GdbSessionAdapter host;
	readonly VisualGDBProjectSettings2 settings;
	IProjectDeployer deployer;
	ISessionController controller;
	StepIntoSpecificRules stepIntoRules;

	public List<Tweaker> Tweakers { get; private set; }

	/// <summary>
	/// Decides how signal stops are reported.
	/// </summary>
	public readonly SignalFilter SignalFilter = new SignalFilter();

	/// <summary>
	/// The backend's session controller that runs gdb; null before gdb is started and after the
	/// resources are released.
	/// </summary>
	internal ISessionController Backend
	{
		get { return controller; }
	}
	internal SourcePathMapper SourceMapper { get; private set; }

	/// <summary>
	/// The project's variables that source paths are expanded with.
	/// </summary>
	public VariableManager PathSettings
	{
		get { return Project?.CommandTransformer; }
	}

	/// <summary>
	/// The machine gdb runs on; null before gdb is started.
	/// </summary>
	public TargetController HostConnection
	{
		get { return controller?.Target; }
	}

	internal BSPEngine.StepOverInterruptsContext StepTracker
	{
		get { return stepOverInterrupts ? controller?.StepContext : null; }
	}

	public StepIntoSpecificRules StepIntoRules
	{
		get
		{
			if (stepIntoRules == null)
				stepIntoRules = KnownFiles.StepIntoRules.TryLoad();
			return stepIntoRules;
		}
	}

	public DebugSession(GDBSessionLaunchOptions options, GdbSessionAdapter host, VisualGDBProjectSettings2 project)
	{
		LaunchOptions = options;
		this.host = host;
		settings = project ?? Create(options);
		AlternateDebuggerSetup setup = null;
		// A negative index keeps the main debugger setup.
		if (options != null && options.DebuggerSetupIndex >= 0)
		{
			if (settings.DebuggerSetups == null || options.DebuggerSetupIndex >= settings.DebuggerSetups.Length)
				throw new Exception("Debugger setup #" + options.DebuggerSetupIndex + " does not exist");
			setup = settings.DebuggerSetups[options.DebuggerSetupIndex];
		}
		Project = new ProjectContext4(settings, HostHelpers.AppServices.HostConnectionFactory, null, ProjectContext4.ConstructionFlags.None, DeploymentStage.c, options?.ProjectInfo, setup);
	}

	/// <summary>
	/// The project settings a launch names: the main settings file, or, for an external Android
	/// project, settings made for it.
	/// </summary>
	public static VisualGDBProjectSettings2 Create(GDBSessionLaunchOptions options)
	{
		if (options?.MainSettingsFile.SettingsFile != null)
			return SettingsSerializers.LoadProjectSettings(options.MainSettingsFile);
		if (options?.ExternalAndroidProjectFile != null)
			return CreateAndroidSettings(options);
		throw new Exception("The launch options name no project settings");
	}

	/// <summary>
	/// Settings for a project that the IDE's own Android project file describes.
	/// </summary>
	public static VisualGDBProjectSettings2 CreateAndroidSettings(GDBSessionLaunchOptions options)
	{
		var result = SettingsSerializers.CreateDefaultSettings();
		result.Project = new VisualGDB.Backend.Subsystems.Project.AndroidProjectSubsystemSettings();
		result.Build = new VisualGDB.Backend.Subsystems.Build.MSAndroidBuildSubsystemSettings { ProjectFileName = options.ExternalAndroidProjectFile };
		return result;
	}

	/// <summary>
	/// Has the project's debug backend start gdb. The adapter is attached to the new gdb session
	/// as soon as it exists, before gdb prints anything. The startup handler then runs; the
	/// target is started by its continuation when it set one, else by the backend.
	/// </summary>
	public void StartGdb()
	{
		if (Debugger != null)
			throw new Exception("GDB session is already started");
		deployer = Project.DebugDeployer;
		if (deployer == null)
			throw new Exception("The project has no debug backend");
		SourceMapper = deployer.CreateSourceMapper(PathSettings);
		controller = deployer.CreateDebugSession(Project, LaunchOptions);
		Project.DebugSubsystem = controller;
		controller.SettingsChanged += OnDebuggerCreated;
		controller.ApplySettings(settings.CustomDebug, false);
		if (Debugger == null && controller.Current != null)
			OnDebuggerCreated(controller.Current);
		if (Debugger == null)
			throw new Exception("The debug backend did not start GDB");

		Tweakers = controller.GetLanguageEngines()?.Select(e => new Tweaker { Extension = e }).ToList();
		OnEnableMemoryDisassemblyChanged?.Invoke(this, EventArgs.Empty);

		StartupHandler?.Invoke(this);
		var continuation = StartupContinuation;
		StartupContinuation = null;
		if (continuation != null)
			continuation(Debugger);
		else
			controller.Reset();
	}

	void OnDebuggerCreated(DebuggerSession gdb)
	{
		if (gdb == null || gdb == Debugger)
			return;
		Debugger = gdb;
		host?.Attach(this, gdb);
	}

	/// <summary>
	/// The path gdb knows a local source file by; without a source mapper both are the same.
	/// </summary>
	public RawSourceFilePath GetRawFileName(string fileName)
	{
		if (SourceMapper == null)
			return new RawSourceFilePath(fileName);
		return new RawSourceFilePath(SourceMapper.MapLocalPath(fileName, PathSettings));
	}

	/// <summary>
	/// The local file for a path gdb reports, downloaded from the gdb host when only it has the
	/// file; without a source mapper both are the same.
	/// </summary>
	public string GetClientPath(RawSourceFilePath path)
	{
		if (SourceMapper == null)
			return path.Path;
		return SourceMapper.MapRemotePath(path.Path, HostConnection, PathSettings, SourcePathMapper.SourceLookupMode.AllowDownload);
	}

	/// <summary>
	/// Adds a source directory mapping entry; a null mapping means the session's own one. The
	/// backend is told about the changed mapping.
	/// </summary>
	public void AddSourceMapping(SourceDirMapping mapping, SourceDirMappingEntry entry)
	{
		var target = mapping ?? SourceMapper?.directoryMapping;
		if (target == null || entry == null)
			return;
		if (target.Directories == null)
			target.Directories = new List<SourceDirMappingEntry>();
		target.Directories.Add(entry);
		deployer?.MapSourceDirectory(target);
	}

	/// <summary>
	/// Lets go of the backend's session controller and the source mapper; the project context
	/// stays until the session is disposed.
	/// </summary>
	public void ReleaseResources()
	{
		var c = controller;
		controller = null;
		if (c != null)
		{
			if (Project != null && Project.DebugSubsystem == c)
				Project.DebugSubsystem = null;
			c.SettingsChanged -= OnDebuggerCreated;
			c.Dispose();
		}
		var mapper = SourceMapper;
		SourceMapper = null;
		mapper?.Dispose();
	}

	partial void OnDisposing()
	{
		// A failed save of the preferences must not keep the session from letting go of its resources.
		try { SavePreferences(); } catch { }
		ReleaseResources();
		Project?.Dispose();
	}
}
