using System;
using System.Collections.Generic;
using System.Linq;
using BSPEngine;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems;
using VisualGDB.ExternalProjectSubsystems.Embedded.Arduino;
using static VisualGDB.Backend.UserProjectTemplate;

/// <summary>
/// The build step of an Arduino project. The Arduino builder picks the compiler and flags of the
/// board itself (IntelliSense takes them from the builder's code model), so the step detects no
/// compiler specs and reads no makefile. What it does edit are the project's own Arduino build
/// settings: include directories become extra library directories, and extra compiler flags
/// and library directories are added to the settings' lists (each entry once).
/// </summary>
class ExternalArduinoFileGenerationAssistant : IToolchainConfigurator, IStateHolder, IDisposable
{
	readonly ProjectContext4 _Context;
	readonly ArduinoBuildSubsystem _Subsystem;
	readonly ArduinoProjectSubsystem _ProjectSubsystem;

	public ExternalArduinoFileGenerationAssistant(ProjectContext4 context, ArduinoBuildSubsystem subsystem, ArduinoProjectSubsystem projectSubsystem)
	{
		_Context = context;
		_Subsystem = subsystem ?? throw new ArgumentNullException(nameof(subsystem));
		_ProjectSubsystem = projectSubsystem;
	}

	ArduinoBuildSubsystemSettings Settings => _Subsystem.Settings;

	public bool HasToolchain => false;

	public bool IsSupported => true;

	public bool RequiresHostBuild => false;

	public ManagedToolchain DefaultToolchain => null;

	/// <summary>The compiler is chosen by the Arduino builder per board, so no specs are detected here.</summary>
	public RawGCCSpecs GetRawGccSpecs(IBuildContext2 context) => null;

	/// <summary>An Arduino project has no makefile whose configurations could be read.</summary>
	public ConfigurationSettings CreateMakefileReader() => null;

	/// <summary>
	/// The project directory moved from oldPath to newPath: library directories that lay under the
	/// old directory now lie under the new one.
	/// </summary>
	public void UpdateMakefilePath(string oldPath, string newPath, BuildSubsystemSettingsBase settings)
	{
		var arduino = settings as ArduinoBuildSubsystemSettings ?? Settings;
		if (string.IsNullOrEmpty(oldPath) || string.IsNullOrEmpty(newPath) || arduino.AdditionalLibraryDirectories == null)
			return;
		string oldRoot = oldPath.TrimEnd('\\', '/');
		arduino.AdditionalLibraryDirectories = arduino.AdditionalLibraryDirectories.Select(d =>
			d != null && d.Length > oldRoot.Length && d.StartsWith(oldRoot, StringComparison.OrdinalIgnoreCase) && (d[oldRoot.Length] == '\\' || d[oldRoot.Length] == '/')
				? newPath.TrimEnd('\\', '/') + d.Substring(oldRoot.Length)
				: d).ToArray();
	}

	public CompilerFlags2 CreateRunner() => default(CompilerFlags2);

	/// <summary>The Arduino build settings are tied to the board and are not carried into templates.</summary>
	public BuildSettingsTemplate CreateBuildSettingsTemplate(FileFilterSet filters, ProjectSettingsContext context) => null;

	static string[] Merge(string[] existing, IEnumerable<string> added)
	{
		var result = new List<string>(existing ?? new string[0]);
		foreach (var item in added ?? new string[0])
			if (!string.IsNullOrWhiteSpace(item) && !result.Contains(item, StringComparer.OrdinalIgnoreCase))
				result.Add(item);
		return result.Count == 0 ? null : result.ToArray();
	}

	public void MergeIncludeDirs(IEnumerable<string> directories, ref object state)
	{
		Settings.AdditionalLibraryDirectories = Merge(Settings.AdditionalLibraryDirectories, directories);
	}

	public void ApplyCompilerFlags(LinkerSettings settings, string configuration, ref object state)
	{
		var options = settings.CompilerOptions;
		var flags = string.Join(" ", new[] { options.CommonFlags, options.CFlags, options.CxxFlags }.Where(f => !string.IsNullOrWhiteSpace(f)).ToArray());
		Settings.ExtraCompilerFlags = Merge(Settings.ExtraCompilerFlags, flags.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
		Settings.AdditionalLibraryDirectories = Merge(Settings.AdditionalLibraryDirectories, options.LibraryDirectories);
	}

	public ToolFlagsResult GetFlagsSnapshot() => new ToolFlagsResult();

	/// <summary>The edits go straight to the settings, so nothing is left pending.</summary>
	public object GetState() => null;

	public void SetState(IBuildContext context, object state)
	{
		if (state != null)
			throw new ArgumentException("An Arduino build keeps no pending changes of type " + state.GetType().Name);
	}

	public void Dispose()
	{
	}
}
