using System;
using System.Collections.Generic;
using BSPEngine;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build;
using ZalmeZa.Commands;
using static VisualGDB.Backend.UserProjectTemplate;

/// <summary>
/// The build step of the custom build mode. The project is built by the user's own commands, so
/// the step knows nothing of the compiler: there is no toolchain to test, no compiler specs, no
/// makefile to read and no flags it could change (IntelliSense is set up by hand). What it does
/// know are the commands and paths of the settings: they follow the project when it moves, and a
/// project template keeps them.
/// </summary>
class CustomBuildStep : IToolchainConfigurator, IStateHolder, IDisposable
{
	readonly BasicCustomBuildSubsystemSettings _Settings;

	public CustomBuildStep(BasicCustomBuildSubsystemSettings settings)
	{
		_Settings = settings ?? throw new ArgumentNullException(nameof(settings));
	}

	public bool HasToolchain => false;

	public bool IsSupported => true;

	public bool RequiresHostBuild => false;

	public ManagedToolchain DefaultToolchain => null;

	/// <summary>
	/// The compiler of a custom build is not known, so no specs can be detected.
	/// </summary>
	public RawGCCSpecs GetRawGccSpecs(IBuildContext2 context) => null;

	/// <summary>
	/// A custom build has no makefile whose configurations could be read.
	/// </summary>
	public ConfigurationSettings CreateMakefileReader() => null;

	/// <summary>
	/// The project directory moved from oldPath to newPath: the commands' working directories,
	/// the build directory and the file to debug that lay under the old directory now lie under
	/// the new one.
	/// </summary>
	public void UpdateMakefilePath(string oldPath, string newPath, BuildSubsystemSettingsBase settings)
	{
		var custom = settings as BasicCustomBuildSubsystemSettings ?? _Settings;
		if (string.IsNullOrEmpty(oldPath) || string.IsNullOrEmpty(newPath) || string.Equals(oldPath, newPath, StringComparison.OrdinalIgnoreCase))
			return;

		custom.MainBuildDirectory = Relocate(custom.MainBuildDirectory, oldPath, newPath);
		custom.AbsoluteTargetPath = Relocate(custom.AbsoluteTargetPath, oldPath, newPath);
		if (custom.BuildCommand != null)
			custom.BuildCommand.WorkingDirectory = Relocate(custom.BuildCommand.WorkingDirectory, oldPath, newPath);
		if (custom.CleanCommand != null)
			custom.CleanCommand.WorkingDirectory = Relocate(custom.CleanCommand.WorkingDirectory, oldPath, newPath);
	}

	static string Relocate(string path, string oldPath, string newPath)
	{
		if (string.IsNullOrEmpty(path))
			return path;
		string oldRoot = oldPath.TrimEnd('\\', '/');
		if (string.Equals(path.TrimEnd('\\', '/'), oldRoot, StringComparison.OrdinalIgnoreCase))
			return newPath;
		if (path.Length > oldRoot.Length && path.StartsWith(oldRoot, StringComparison.OrdinalIgnoreCase) && (path[oldRoot.Length] == '\\' || path[oldRoot.Length] == '/'))
			return newPath.TrimEnd('\\', '/') + path.Substring(oldRoot.Length);
		return path;
	}

	/// <summary>
	/// No compiler flags are known for a custom build.
	/// </summary>
	public CompilerFlags2 CreateRunner() => default(CompilerFlags2);

	/// <summary>
	/// A template made from the project keeps its custom build commands and paths.
	/// </summary>
	public BuildSettingsTemplate CreateBuildSettingsTemplate(FileFilterSet filters, ProjectSettingsContext context)
	{
		var copy = new BasicCustomBuildSubsystemSettings
		{
			BuildCommand = _Settings.BuildCommand?.Clone(),
			CleanCommand = _Settings.CleanCommand?.Clone(),
			AbsoluteTargetPath = _Settings.AbsoluteTargetPath,
			MainBuildDirectory = _Settings.MainBuildDirectory,
			AutoUpdateMakefiles = _Settings.AutoUpdateMakefiles,
			ToolchainID = _Settings.ToolchainID,
			BuildLogMode = _Settings.BuildLogMode,
		};
		return new CustomBuildSettingsTemplate { OptionalCustomBuildSettings = copy };
	}

	public void MergeIncludeDirs(IEnumerable<string> directories, ref object state)
	{
		throw new NotSupportedException("A custom build takes its include directories from your own build scripts; please add them there");
	}

	public void ApplyCompilerFlags(LinkerSettings settings, string configuration, ref object state)
	{
		throw new NotSupportedException("A custom build takes its compiler and linker flags from your own build scripts; please change them there");
	}

	public ToolFlagsResult GetFlagsSnapshot() => new ToolFlagsResult();

	/// <summary>
	/// Nothing of a custom build is left pending by the pages.
	/// </summary>
	public object GetState() => null;

	public void SetState(IBuildContext context, object state)
	{
		if (state != null)
			throw new ArgumentException("A custom build keeps no pending changes of type " + state.GetType().Name);
	}

	public void Dispose()
	{
	}
}
