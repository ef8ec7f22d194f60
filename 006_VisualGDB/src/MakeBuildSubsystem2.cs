/*
 * Reads and writes make-based project settings for the IDE. Tool flags normally come from the
 * per-configuration makefile, named after the lower-cased configuration plus ".mak", next to the
 * main makefile. Compiler and target-type overrides are read from the main makefile and cached.
 * The Options state takes priority over disk wherever it supplies ToolFlags, Reporter or
 * OutputName. SetState applies a MakeBuildState to disk in a fixed order: it renames the makefile,
 * writes flags, toolchain and test-framework data, sets the output variable, and then sets the
 * overrides.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BSPEngine;
using MeldeTia.Tools;
using GalleRio;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.Make;
using static VisualGDB.Backend.UserProjectTemplate;

internal class MakeBuildSubsystem2 : IPathResolver2, IToolchainConfigurator, IStateHolder, IDisposable, IDebugStateReader
{
	/// <summary>
	/// Pending state; when its members are non-null they are returned in place of values parsed
	/// from makefiles.
	/// </summary>
	protected MakeBuildState Options;
	protected readonly ProjectContext4 Project;
	private readonly MakeBuildSubsystemSettings Settings;
	private readonly MakeBuildInstance BuildInstance;
	/// <summary>
	/// Filled on the first GetMakeVariables call that finds no Reporter, then reused for the
	/// object's lifetime.
	/// </summary>
	private MakeVariableOverrides CachedOverrides;
	/// <summary>
	/// Name of the generated test-framework makefile, written beside the configuration makefile and
	/// listed in ADDITIONAL_MAKE_FILES.
	/// </summary>
	public const string MakefileName = "TestFramework.mak";
	private readonly bool Supported = true;

	public MakeBuildSubsystem2(ProjectContext4 project, MakeBuildInstance buildInstance, MakeBuildSubsystemSettings settings, MakeBuildState options)
	{
		Project = project;
		Options = options;
		Settings = settings;
		BuildInstance = buildInstance;
	}

	public void Dispose() { }

	public virtual bool HasToolchain => Project.Toolchain2 != null;

	public bool RequiresHostBuild => false;

	public ManagedToolchain DefaultToolchain => Options?.Toolchain;

	public virtual RawGCCSpecs GetRawGccSpecs(IBuildContext2 context)
	{
		return GetGccSpecsForToolchain(context, null);
	}

	/// <summary>
	/// Returns null when neither remoteToolchain nor the project toolchain exists, or when context
	/// is null. Tool flags are read before that check.
	/// </summary>
	public RawGCCSpecs GetGccSpecsForToolchain(IBuildContext2 context, ManagedToolchain remoteToolchain)
	{
		ToolFlags switches = GetToolFlags();
		ManagedToolchain toolchain = remoteToolchain ?? Project.Toolchain2;

		if (toolchain == null || context == null)
			return null;

		// When the project has an override, no alternate host controller is used and the temp
		// directory falls back to "/tmp".
		TargetController controller = Project.HasOverride ? null : Project.AlternateHostContext;
		string tmp = controller == null ? "/tmp" : Project.AlternateHostContext.TempDirectory;
		ToolchainContext toolchainContext = new ToolchainContext(Project.DefaultHostContext, controller, Project.CommandTransformer, toolchain, switches, tmp, Project.ExecutablePath, null, null, Project.HasOverride);
		try
		{
			// The dirty flag marks static-library targets. Any exception, such as a missing
			// makefile thrown by GetMakeVariables, is swallowed so specs can still be obtained.
			toolchainContext.IsDirty = GetMakeVariables().LinkerOverride == "STATIC";
		}
		catch
		{
		}
		RawGCCSpecs rs = context.GetRawGccSpecs(toolchainContext);

		if (rs != null)
			rs.AppendRelativeIncludeDirsFromList(switches.IncludeDirectories);

		return rs;
	}

	public virtual ConfigurationSettings CreateMakefileReader()
	{
		MakeProject project = new MakeProject(Project.ProjectDirectory, Settings.MakeFilePathRelativeToSourceDir);
		return new MakeConfigurationReader(project, Settings, Settings.MakeConfigurationName);
	}

	public virtual object GetState()
	{
		return new MakeBuildState();
	}

	public string MakefilePath => MakeBuildInstance.CombineMakefilePath(Project.ProjectDirectory, Settings.MakeFilePathRelativeToSourceDir, Project.CommandTransformer);

	/// <summary>
	/// Example: with MakefilePath ending in "Makefile" and configuration "Debug", this loads
	/// "debug.mak" from the same directory.
	/// </summary>
	protected Makefile LoadMakefile()
	{
		string makefile = MakefilePath;
		string configurationMakefile = CombineMakefilePath(makefile, Settings.MakeConfigurationName.ToLower());
		return new Makefile(configurationMakefile, (string[])null);
	}

	public ToolFlagsExtendedLinkerGroups GetExtendedToolFlags()
	{
		Makefile makefile = LoadMakefile();
		ToolFlagsExtendedLinkerGroups flags;
		if (Options != null && Options.ToolFlags != null)
			flags = Options.ToolFlags;
		else
			flags = makefile.GetExtendedLinkerFlags();

		return flags;
	}

	public static string CombineMakefilePath(string makefile, string configurationName)
	{
		return Path.Combine(Path.GetDirectoryName(makefile), configurationName.ToLower() + ".mak");
	}

	/// <summary>
	/// Reporter from Options wins; otherwise the main makefile is parsed once, or the one named by
	/// Options.OutputName if set. Throws when that file does not exist. LinkerOverride holds the
	/// TargetType variable, and later code compares it against "STATIC" and "SHARED".
	/// </summary>
	public MakeVariableOverrides GetMakeVariables()
	{
		if (Options != null && Options.Reporter != null)
			return Options.Reporter;

		if (CachedOverrides == null)
		{
			string makefile = MakefilePath;

			if (Options != null && Options.OutputName != null)
				makefile = MakeBuildInstance.CombineMakefilePath(Project.ProjectDirectory, Options.OutputName, Project.CommandTransformer);

			if (!File.Exists(makefile))
				throw new Exception("Missing makefile: " + makefile);

			Makefile parsed = new Makefile(makefile, (string[])null);
			CachedOverrides = new MakeVariableOverrides(parsed.GetVariableValue(MakeVariableNames.Compiler, 0, -1), parsed.GetVariableValue(MakeVariableNames.TargetType, 0, -1));
		}
		return CachedOverrides;
	}

	public string GetOutputVariable()
	{
		Makefile makefile = LoadMakefile();
		return makefile.GetVariableValue(MakeVariableNames.Output, 0, -1);
	}

	/// <summary>
	/// Writes the Output variable as a recursive assignment into the configuration makefile and
	/// saves it at once.
	/// </summary>
	public void SetOutputVariable(string value)
	{
		Makefile makefile = LoadMakefile();
		makefile.SetVariable(MakeVariableNames.Output, value, Makefile.AssignmentKind.Recursive);
		makefile.Save();
	}

	/// <summary>
	/// Any failure, or an empty script value, yields null instead of an exception.
	/// </summary>
	public string GetLinkerScript(IBuildContext context)
	{
		try
		{
			Makefile makefile = LoadMakefile();
			string script = makefile.GetExtendedLinkerFlags()?.LinkerScript;
			if (!string.IsNullOrEmpty(script))
				return script;
		}
		catch
		{
		}
		return null;
	}

	/// <summary>
	/// The steps run in order. The makefile rename happens first, so the later LoadMakefile call,
	/// which uses the Settings path, finds the configuration makefile at its final location.
	/// </summary>
	public void SetState(IBuildContext context, object stateObject)
	{
		MakeBuildState state = TypedCast.Cast<MakeBuildState>(stateObject);
		string projectDir = Path.GetDirectoryName(context.EditContext.FullProjectPath);
		// OutputName is the old makefile location. It is moved to the Settings path only after the
		// user agrees to overwrite an existing file. The project entry is then renamed using paths
		// relative to the project file's directory.
		if (state.OutputName != null)
		{
			string oldPath = MakeBuildInstance.CombineMakefilePath(context.Project.ProjectDirectory, state.OutputName, context.Project.CommandTransformer);
			string newPath = MakeBuildInstance.CombineMakefilePath(context.Project.ProjectDirectory, Settings.MakeFilePathRelativeToSourceDir, context.Project.CommandTransformer);
			if (!File.Exists(oldPath))
				MessageDialogs.ShowWarning(oldPath + " does not exist! The makefile will not be renamed.", new object[0]);
			else if (oldPath != newPath)
			{
				bool skip = false;
				if (File.Exists(newPath))
				{
					if (MessageDialogs.AskWarning(newPath + " already exists. Replace?", new object[0]))
						File.Delete(newPath);
					else
						skip = true;
				}
				if (!skip)
				{
					File.Move(oldPath, newPath);
					context.EditContext.ReplaceFile(PathUtils.GetRelativePath(projectDir, oldPath, false), PathUtils.GetRelativePath(projectDir, newPath, false));
				}
			}
		}

		if (state.ToolFlags != null || state.Toolchain != null || state.Descriptor != null)
		{
			context.UpdateToolchainDescriptor(state.Descriptor);
			Makefile makefile = LoadMakefile();
			UpdateMakeFileVariables(state, makefile);
			makefile.Save();
			// A linker script is added to the Sources folder only if it exists relative to the
			// project directory and that folder is available.
			if (state.ToolFlags?.LinkerScript != null)
			{
				string script = state.ToolFlags.LinkerScript;
				if (File.Exists(Path.Combine(projectDir, script)))
				{
					IProjectFolderEditContext sources = context.EditContext.CategorizedFolders.Sources;
					if (sources != null)
						sources.AddFile(script, null, false);
				}
			}
		}

		// ConfigurationName is stored as the makefile's Output variable.
		if (state.ConfigurationName != null)
			SetOutputVariable(state.ConfigurationName);

		// Overrides go to the main makefile, not the configuration makefile, using simple (:=)
		// assignments, and only for non-null values.
		if (state.Reporter != null)
		{
			string path = MakefilePath;
			if (!File.Exists(path))
				throw new Exception("Missing makefile: " + path);

			Makefile makefile = new Makefile(path, (string[])null);
			if (state.Reporter.LinkerOverride != null)
				makefile.SetVariable(MakeVariableNames.TargetType, state.Reporter.LinkerOverride, Makefile.AssignmentKind.Simple);
			if (state.Reporter.CompilerOverride != null)
				makefile.SetVariable(MakeVariableNames.Compiler, state.Reporter.CompilerOverride, Makefile.AssignmentKind.Simple);
			makefile.Save();
		}
	}

	protected virtual void UpdateMakeFileVariables(MakeBuildState state, Makefile makefile)
	{
		if (state.ToolFlags != null)
			makefile.SetExtendedLinkerFlags(state.ToolFlags);

		if (state.Toolchain != null)
			makefile.SetToolchain(state.Toolchain.ComputedToolchain);

		// A test-framework descriptor makes sure TestFramework.mak is listed among the additional
		// make files. The list is checked by splitting on single spaces. The file is then
		// regenerated from the project's test framework.
		if (state.Descriptor != null)
		{
			string additionalFiles = makefile.GetVariableValue("ADDITIONAL_MAKE_FILES", 0, -1) ?? "";
			if (!additionalFiles.Split(' ').Contains(MakefileName))
			{
				additionalFiles += " TestFramework.mak";
				makefile.SetVariable("ADDITIONAL_MAKE_FILES", additionalFiles, Makefile.AssignmentKind.Append);
			}

			TestFrameworkInfo framework = Project.Toolchain;
			string testMakefile = Path.Combine(Path.GetDirectoryName(makefile.FilePath), MakefileName);
			WriteTestFrameworkMakefile(framework, testMakefile, Project.HasValidPrimaryHost, Project.CommonSettings?.TestFrameworkSubdirectory);
		}
	}

	/// <summary>
	/// Writes INCLUDE_DIRS, PREPROCESSOR_MACROS and LIBRARY_NAMES "+=" lines, each only when the
	/// platform defines that list. With no framework or platform, only a disabled-tests comment is
	/// written.
	/// </summary>
	public static void WriteTestFrameworkMakefile(TestFrameworkInfo framework, string path, bool relocateIncludeDirs, string subdirectory)
	{
		using (StreamWriter writer = new StreamWriter(path))
		{
			ConfigurationRefresher.WriteGeneratedHeader(writer);
			if (framework?.Platform == null)
			{
				writer.WriteLine("#Unit tests were disabled for this project via VisualGDB Project Properties");
				return;
			}

			Dictionary<string, string> variables = HostHelpers.GetTestPathVariables(HostHelpers.TestPathStyle.MsbuildStyle);
			if (framework.Platform.AdditionalIncludeDirs != null)
			{
				IEnumerable<string> includeDirs = framework.GetExpandedIncludeDirs(variables);
				// Relocation replaces the prefix "<TESTFW_BASE>/<framework ID>" with subdirectory.
				// Example: with base "B" and ID "fw", "B/fw/include" becomes
				// "<subdirectory>/include". A null subdirectory throws here.
				if (relocateIncludeDirs)
				{
					if (subdirectory == null)
						throw new Exception("Internal error: test framework subdir undefined");

					string oldPrefix = variables["SYS:TESTFW_BASE"] + "/" + framework.Definition.ID;
					includeDirs = includeDirs.Select(dir => dir.Replace(oldPrefix, subdirectory));
				}
				// Backslashes are turned into forward slashes in the joined include list, as make
				// expects.
				writer.WriteLine("INCLUDE_DIRS += " + string.Join(" ", includeDirs.ToArray()).Replace('\\', '/'));
			}

			if (framework.Platform.AdditionalPreprocessorMacros != null)
			{
				// Macros and libraries are expanded against both the test-path variables and the
				// framework's own variables.
				string[] macros = framework.Platform.AdditionalPreprocessorMacros.Select(m => VariableHelper.ExpandVariables(m, variables, framework.Variables)).ToArray();
				writer.WriteLine("PREPROCESSOR_MACROS += " + string.Join(" ", macros));
			}

			if (framework.Platform.AdditionalLibraries != null)
			{
				string[] libraries = framework.Platform.AdditionalLibraries.Select(l => VariableHelper.ExpandVariables(l, variables, framework.Variables)).ToArray();
				writer.WriteLine("LIBRARY_NAMES += " + string.Join(" ", libraries));
			}
		}
	}

	protected virtual ToolFlags GetToolFlags()
	{
		return GetExtendedToolFlags();
	}

	/// <summary>
	/// Writes the adjusted path into the settings object passed in. It reads the current path from
	/// this instance's Settings.
	/// </summary>
	public void UpdateMakefilePath(string oldSourceDir, string newSourceDir, BuildSubsystemSettingsBase settings)
	{
		ComputeRelativePath(oldSourceDir, newSourceDir, Settings.MakeFilePathRelativeToSourceDir, ref (settings as MakeBuildSubsystemSettings).MakeFilePathRelativeToSourceDir);
	}

	/// <summary>
	/// Changes result only when the file exists under oldSourceDir but not at the same relative
	/// path under newSourceDir. A rooted relative result, as when paths sit on different roots,
	/// leaves result unchanged. Backslashes are normalised to "/".
	/// </summary>
	public static void ComputeRelativePath(string oldSourceDir, string newSourceDir, string relativePath, ref string result)
	{
		string full = Path.GetFullPath(Path.Combine(oldSourceDir, relativePath));
		if (File.Exists(full) && !File.Exists(Path.Combine(newSourceDir, relativePath)))
		{
			string value = PathUtils.GetRelativePath(newSourceDir, full, false);
			if (Path.IsPathRooted(value))
				return;

			result = value.Replace('\\', '/');
		}
	}

	public CompilerFlags2 CreateRunner()
	{
		return CompilerFlags2.Create(GetToolFlags(), new string[] { CombineMakefilePath(MakefilePath, Settings.MakeConfigurationName.ToLower()) });
	}

	/// <summary>
	/// The main makefile is marked as included. The linker script is added to the entries only when
	/// it is a relative path not starting with "..", meaning it lies under the project directory.
	/// </summary>
	public virtual BuildSettingsTemplate CreateBuildSettingsTemplate(FileFilterSet filters, ProjectSettingsContext context)
	{
		string makefile = MakeBuildInstance.CombineMakefilePath(Project.ProjectDirectory, Settings.MakeFilePathRelativeToSourceDir, Project.CommandTransformer);
		filters.IncludedFiles[makefile] = true;
		filters.ExcludedFiles["Make files"] = true;
		ToolFlags flags = ProjectWizardBase.NormalizeFlags(GetExtendedToolFlags());
		if (!string.IsNullOrEmpty(flags.LinkerScript) && !Path.IsPathRooted(flags.LinkerScript) && !flags.LinkerScript.StartsWith(".."))
			filters.Entries.Add(flags.LinkerScript);

		MakeBuildSettingsTemplate template = new MakeBuildSettingsTemplate { Flags = flags };
		// Maps the TargetType variable: "STATIC" becomes a static library, "SHARED" a shared
		// library, and anything else, including null, an executable.
		switch (GetMakeVariables()?.LinkerOverride)
		{
			case "STATIC":
				template.ProjectType = ProjectTargetType.StaticLibrary;
				break;
			case "SHARED":
				template.ProjectType = ProjectTargetType.SharedLibrary;
				break;
			default:
				template.ProjectType = ProjectTargetType.Executable;
				break;
		}
		return template;
	}

	public bool IsSupported => Supported;

	/// <summary>
	/// A state of any other type is replaced by a new MakeBuildState. Directories already in the
	/// flags are skipped, and new ones are appended after the existing list.
	/// </summary>
	public void MergeIncludeDirs(IEnumerable<string> includeDirs, ref object state)
	{
		if (!(state is MakeBuildState))
			state = new MakeBuildState();

		ToolFlagsExtendedLinkerGroups flags = GetExtendedToolFlags();
		Dictionary<string, bool> existingDirs = CollectionUtilities.ToDictionaryByName<bool>(flags.IncludeDirectories, false, null);
		flags.IncludeDirectories = LoadedBSP.Combine<string>(flags.IncludeDirectories, CollectionUtilities.WhereSelectToArray<string, string>(includeDirs, dir => dir, dir => !existingDirs.ContainsKey(dir)));
		(state as MakeBuildState).ToolFlags = flags;
	}

	/// <summary>
	/// Each non-empty compiler option is appended to its matching flag after a space, and list
	/// options are combined with the existing lists. The Enabled bit in ExtraOptions additionally
	/// requests a rebuild.
	/// </summary>
	public void ApplyCompilerFlags(LinkerSettings linkerSettings, string configuration, ref object stateObject)
	{
		MakeBuildState state = stateObject as MakeBuildState;
		if (state == null)
			stateObject = state = new MakeBuildState();

		ToolFlagsExtendedLinkerGroups flags = GetExtendedToolFlags();
		TargetCompilerOptions options = linkerSettings.CompilerOptions;
		if (!string.IsNullOrEmpty(options.CFlags))
			flags.CFLAGS = flags.CFLAGS + " " + options.CFlags;
		if (!string.IsNullOrEmpty(options.CxxFlags))
			flags.CXXFLAGS = flags.CXXFLAGS + " " + options.CxxFlags;
		if (!string.IsNullOrEmpty(options.LdFlags))
			flags.LDFLAGS = flags.LDFLAGS + " " + options.LdFlags;
		if (!string.IsNullOrEmpty(options.CommonFlags))
			flags.COMMONFLAGS = flags.COMMONFLAGS + " " + options.CommonFlags;
		if (!DataExtensions.IsNullOrEmpty<string>(options.LinkerInputs))
			flags.AdditionalLinkerInputs = LoadedBSP.Combine<string>(flags.AdditionalLinkerInputs, options.LinkerInputs);
		if (!DataExtensions.IsNullOrEmpty<string>(options.LibraryDirectories))
			flags.AdditionalLibraryDirectories = LoadedBSP.Combine<string>(flags.AdditionalLibraryDirectories, options.LibraryDirectories);
		if (!DataExtensions.IsNullOrEmpty<string>(options.Libraries))
			flags.AdditionalLibraries = LoadedBSP.Combine<string>(flags.AdditionalLibraries, options.Libraries);

		state.ToolFlags = flags;
		if ((linkerSettings.ExtraOptions & ToggleFlags.Enabled) != 0)
			state.ShouldRebuild = true;
	}

	public ToolFlagsResult GetFlagsSnapshot()
	{
		ToolFlagsResult result = new ToolFlagsResult { ToolFlags = GetExtendedToolFlags() };
		switch (GetMakeVariables()?.LinkerOverride)
		{
			case "STATIC":
				result.TargetType = ProjectTargetType.StaticLibrary;
				break;
			case "SHARED":
				result.TargetType = ProjectTargetType.SharedLibrary;
				break;
			default:
				result.TargetType = ProjectTargetType.Executable;
				break;
		}
		return result;
	}

	/// <summary>
	/// Both arguments are ignored; the inputs always reflect the current tool flags.
	/// </summary>
	public LinkerInputs ReadValue(IProjectConfiguration configuration, string name)
	{
		return new LinkerInputs(GetToolFlags(), null);
	}

	/// <summary>
	/// Holds the Compiler and TargetType variable values in that order, as read from the main
	/// makefile or supplied in state.
	/// </summary>
	public class MakeVariableOverrides
	{
		public readonly string CompilerOverride;
		public readonly string LinkerOverride;

		public MakeVariableOverrides(string compilerOverride, string linkerOverride)
		{
			CompilerOverride = compilerOverride;
			LinkerOverride = linkerOverride;
		}
	}
}
