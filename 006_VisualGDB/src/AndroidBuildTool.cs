using System;
using System.Collections.Generic;
using System.IO;
using BSPEngine;
using VisualGDB.Android;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build;
using static VisualGDB.Backend.UserProjectTemplate;

/// <summary>
/// The build step of ndk-build projects: the modules of jni\Android.mk and the application flags
/// of jni\Application.mk. The makefile page edits them as pending changes (an AndroidBuildContext)
/// that SetState writes back to the two files; until then they are read from the pending changes.
/// </summary>
internal class AndroidBuildTool : IToolchainConfigurator, IStateHolder, IDisposable
{
	readonly ProjectContext4 _Backend;
	readonly AndroidBuildSubsystemSettings _Settings;
	readonly AndroidNDKBuildSubsystem _Owner;
	AndroidBuildContext _Pending;

	public AndroidBuildTool(ProjectContext4 backend, AndroidBuildSubsystemSettings settings, AndroidNDKBuildSubsystem owner, AndroidBuildContext pending)
	{
		_Backend = backend;
		_Settings = settings;
		_Owner = owner;
		_Pending = pending;
	}

	/// <summary>The project directory on this machine (the one holding the jni folder).</summary>
	string ProjectDirectory => _Backend?.CommandTransformer != null ? _Backend.CommandTransformer.LocalPath(_Owner.OutputDirectory) : _Owner.OutputDirectory;

	string AndroidMkPath => AndroidNDKBuildSubsystem.GetAndroidMkPath(_Pending?.ProjectPath ?? ProjectDirectory);

	string ApplicationMkPath => AndroidNDKBuildSubsystem.GetApplicationMkPath(_Pending?.ProjectPath ?? ProjectDirectory);

	/// <summary>The modules of Android.mk (as edited, while the edits are pending); empty when there is no Android.mk.</summary>
	public List<AndroidModule> GetModules()
	{
		if (_Pending?.Modules != null)
			return _Pending.Modules;
		string path = AndroidMkPath;
		return File.Exists(path) ? new Makefile(path, null).GetAndroidModules() : new List<AndroidModule>();
	}

	/// <summary>The flags of Application.mk (as edited, while the edits are pending); null when there is no Application.mk.</summary>
	public AndroidApplicationToolFlags GetAppFlags()
	{
		if (_Pending?.ToolFlags != null)
			return _Pending.ToolFlags;
		string path = ApplicationMkPath;
		return File.Exists(path) ? new Makefile(path, null).GetApplicationFlags() : null;
	}

	public bool HasToolchain => true;

	public bool IsSupported => true;

	public bool RequiresHostBuild => false;

	public ManagedToolchain DefaultToolchain => _Backend?.Toolchain2;

	/// <summary>
	/// What the NDK's compiler reports for the project's platform, ABI and debug mode (ndk-build
	/// is run on a test project).
	/// </summary>
	public RawGCCSpecs GetRawGccSpecs(IBuildContext2 context)
	{
		string abi = string.IsNullOrEmpty(_Settings?.IntelliSenseEABI) ? null : "APP_ABI=" + _Settings.IntelliSenseEABI;
		string arguments = (string.IsNullOrEmpty(_Settings?.AndroidPlatform) ? "" : "APP_PLATFORM=" + _Settings.AndroidPlatform + " ") + (_Settings?.AdditionalBuildArguments ?? "");
		return AndroidNDKBuildSubsystem.GetNdkSpecs(HostHelpers.AppServices.AppSettings.Android.Tools.NDKPath, _Settings?.IsDebugConfiguration == true, abi, arguments);
	}

	/// <summary>ndk-build projects have no configuration makefile; their makefiles are read through GetModules and GetAppFlags.</summary>
	public ConfigurationSettings CreateMakefileReader() => null;

	/// <summary>Android.mk and Application.mk stay in the project's jni folder, which moves with the project, so no setting names them.</summary>
	public void UpdateMakefilePath(string oldPath, string newPath, BuildSubsystemSettingsBase settings)
	{
	}

	/// <summary>ndk-build computes the compiler flags itself; none are known here.</summary>
	public CompilerFlags2 CreateRunner() => default(CompilerFlags2);

	/// <summary>A template made from the project keeps its two makefiles.</summary>
	public BuildSettingsTemplate CreateBuildSettingsTemplate(FileFilterSet filters, ProjectSettingsContext context)
	{
		filters.IncludedFiles[AndroidMkPath] = true;
		filters.IncludedFiles[ApplicationMkPath] = true;
		return new MakeBuildSettingsTemplate();
	}

	/// <summary>Adds the directories to LOCAL_C_INCLUDES of every module (in the pending changes).</summary>
	public void MergeIncludeDirs(IEnumerable<string> directories, ref object state)
	{
		var context = state as AndroidBuildContext ?? _Pending ?? new AndroidBuildContext();
		context.Modules = context.Modules ?? GetModules();
		foreach (var module in context.Modules)
		{
			var list = new List<string>(module.Flags.IncludeDirectories ?? new string[0]);
			foreach (var dir in directories)
			{
				string normalized = dir.Replace('\\', '/');
				if (!list.Contains(normalized))
					list.Add(normalized);
			}
			module.Flags.IncludeDirectories = list.ToArray();
		}
		state = _Pending = context;
	}

	/// <summary>Adds the compiler and linker flags to Application.mk's (in the pending changes).</summary>
	public void ApplyCompilerFlags(LinkerSettings settings, string configuration, ref object state)
	{
		var context = state as AndroidBuildContext ?? _Pending ?? new AndroidBuildContext();
		var flags = context.ToolFlags ?? GetAppFlags() ?? new AndroidApplicationToolFlags();
		var options = settings.CompilerOptions;
		if (!string.IsNullOrEmpty(options.CFlags))
			flags.CFLAGS = ((flags.CFLAGS ?? "") + " " + options.CFlags).Trim();
		if (!string.IsNullOrEmpty(options.CxxFlags))
			flags.CXXFLAGS = ((flags.CXXFLAGS ?? "") + " " + options.CxxFlags).Trim();
		if (!string.IsNullOrEmpty(options.LdFlags))
			flags.LDFLAGS = ((flags.LDFLAGS ?? "") + " " + options.LdFlags).Trim();
		context.ToolFlags = flags;
		state = _Pending = context;
	}

	public ToolFlagsResult GetFlagsSnapshot()
	{
		var app = GetAppFlags();
		return new ToolFlagsResult
		{
			ToolFlags = app == null ? new ToolFlags() : new ToolFlags { CFLAGS = app.CFLAGS, CXXFLAGS = app.CXXFLAGS, LDFLAGS = app.LDFLAGS },
		};
	}

	public object GetState() => _Pending;

	/// <summary>Writes the pending modules to Android.mk and the pending flags to Application.mk.</summary>
	public void SetState(IBuildContext context, object state)
	{
		var changes = state as AndroidBuildContext;
		if (state != null && changes == null)
			throw new ArgumentException("An ndk-build project keeps no pending changes of type " + state.GetType().Name);
		if (changes == null)
			return;

		string projectDir = changes.ProjectPath ?? ProjectDirectory;
		if (changes.Modules != null)
		{
			var makefile = new Makefile(AndroidNDKBuildSubsystem.GetAndroidMkPath(projectDir), null);
			makefile.SetAndroidModules(changes.Modules);
			makefile.Save();
		}
		if (changes.ToolFlags != null)
		{
			string path = AndroidNDKBuildSubsystem.GetApplicationMkPath(projectDir);
			var makefile = File.Exists(path) ? new Makefile(path, null) : new Makefile(path, new string[0]);
			makefile.SetApplicationFlags(changes.ToolFlags);
			makefile.Save();
		}
		_Pending = null;
	}

	public void Dispose()
	{
	}
}
