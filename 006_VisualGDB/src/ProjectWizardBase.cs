using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BSPEngine;
using GalleRio;
using VisualGDB;
using VisualGDB.Backend;

/// <summary>
/// Base of the New Project wizards: a wizard shows its pages, then creates the project through
/// the project service and lets the base set up each of its configurations, either as an MSBuild
/// configuration or as a Makefile configuration driven by a settings file.
/// </summary>
public abstract class ProjectWizardBase
{
	/// <summary>
	/// Flags merged into the toolchain flags of debug configurations.
	/// </summary>
	public static ToolFlags MSBuildToolFlags = new ToolFlags() { CFLAGS = "-ggdb -ffunction-sections -O0", CXXFLAGS = "-ggdb -ffunction-sections -O0", PreprocessorMacros = new string[] { "DEBUG=1" } };

	/// <summary>
	/// Flags merged into the toolchain flags of release configurations.
	/// </summary>
	public static ToolFlags MakeToolFlags = new ToolFlags() { CFLAGS = "-ggdb -ffunction-sections -O3", CXXFLAGS = "-ggdb -ffunction-sections -O3", PreprocessorMacros = new string[] { "NDEBUG=1", "RELEASE=1" } };

	/// <summary>
	/// Produces the project settings of one MSBuild configuration; debug is true for debug
	/// configurations.
	/// </summary>
	public delegate VisualGDBProjectSettings2 CompletionCallback(IVCConfiguration configuration, bool debug);

	/// <summary>
	/// Produces the project settings of one Makefile configuration.
	/// </summary>
	public delegate VisualGDBProjectSettings2 MakeCallback(IMakeConfiguration configuration, bool debug, BuildProjectContext buildContext);

	/// <summary>
	/// How an MSBuild configuration is to be set up; unset members leave the configuration's own
	/// values.
	/// </summary>
	public struct BuildRequest
	{
		public MSBuildProjectConfigurator.ConfigurationHandler Configurator;
		/// <summary>MSBuild ConfigurationType; empty means an application.</summary>
		public string ConfigurationType;
		public string CLanguageStandard;
		public string CPPLanguageStandard;
		public bool SuppressDebugMacro;
		public string[] IncludeDirectories;
		public string[] PreprocessorMacros;
		public string[] LibraryDirectories;
		public string LinkerScript;
		public OutputSettingsBase OutputSettings;
	}

	/// <summary>
	/// Extra outputs and object file placement of an MSBuild configuration.
	/// </summary>
	public abstract class OutputSettingsBase
	{
		public readonly bool PlaceAllObjectFilesTogether;

		protected OutputSettingsBase(bool placeAllObjectFilesTogether)
		{
			PlaceAllObjectFilesTogether = placeAllObjectFilesTogether;
		}

		public virtual void Apply(IVCConfiguration configuration)
		{
			// With all object files in one directory, their names no longer mirror the source tree.
			if (PlaceAllObjectFilesTogether)
				configuration.SetCustomPropertyValue("CL", "ObjectFileName", "$(IntDir)");
		}
	}

	/// <summary>
	/// Takes the MSBuild properties that a user template recorded.
	/// </summary>
	public class MSBuildTemplateSettings : OutputSettingsBase
	{
		public readonly UserProjectTemplate.MSBuildSettingsTemplate Template;

		public MSBuildTemplateSettings(UserProjectTemplate.MSBuildSettingsTemplate template, bool placeAllObjectFilesTogether)
			: base(placeAllObjectFilesTogether)
		{
			Template = template;
		}

		public override void Apply(IVCConfiguration configuration)
		{
			base.Apply(configuration);
			foreach (var rule in Template?.Rules ?? new UserProjectTemplate.MSBuildRule[0])
				foreach (var property in rule.Properties ?? new UserProjectTemplate.MSBuildProperty[0])
					configuration.SetCustomPropertyValue(rule.Name, property.Name, property.Value);
		}
	}

	/// <summary>
	/// Which extra files the link step produces beside the ELF file.
	/// </summary>
	public class BinaryOutputSettings : OutputSettingsBase
	{
		public readonly bool GenerateBinFile;
		public readonly bool GenerateIntelHexFile;
		public readonly bool GenerateBatchFile;

		public BinaryOutputSettings(bool generateBinFile, bool generateIntelHexFile, bool generateBatchFile, bool placeAllObjectFilesTogether)
			: base(placeAllObjectFilesTogether)
		{
			GenerateBinFile = generateBinFile;
			GenerateIntelHexFile = generateIntelHexFile;
			GenerateBatchFile = generateBatchFile;
		}

		public override void Apply(IVCConfiguration configuration)
		{
			base.Apply(configuration);
			configuration.SetCustomPropertyValue("ToolchainSettingsContainer", "GenerateBinaryFile", GenerateBinFile ? "true" : "false");
			configuration.SetCustomPropertyValue("ToolchainSettingsContainer", "GenerateHexFile", GenerateIntelHexFile ? "true" : "false");
			configuration.SetCustomPropertyValue("ToolchainSettingsContainer", "GenerateBatchFile", GenerateBatchFile ? "true" : "false");
		}
	}

	/// <summary>
	/// One more MSBuild property set on every configuration the wizard creates.
	/// </summary>
	public class ExtraOption
	{
		public string Rule;
		public string Property;
		public string Value;
	}

	/// <summary>
	/// Shows the wizard and creates the project. Returns the created project, or null when the
	/// wizard opened the project itself; throws OperationCanceledException when the user cancels.
	/// </summary>
	public abstract IVCProject DoRunWizardOrThrowException(IProjectService projectService, string projectDirectory, string projectName);

	/// <summary>
	/// Called once the settings of a configuration exist: saves them as the configuration's
	/// settings file beside the project. A Makefile configuration runs that file, so it becomes
	/// its main executable. Overrides call this first, as the file is in place afterwards.
	/// </summary>
	protected virtual void OnConfigurationCreated(IProjectConfiguration project, IProjectEditContext editContext, IVCConfiguration configuration, VisualGDBProjectSettings2 settings)
	{
		if (settings == null)
			return;

		string projectFile = project.OutputPath ?? editContext?.FullProjectPath;
		settings.SaveAsOrThrow(Path.GetDirectoryName(projectFile), Path.GetFileName(projectFile), configuration.Name);

		if (configuration is IMakeConfiguration makeConfiguration)
			makeConfiguration.MainExecutable = Path.GetFileName(settings.SavedFileName);
	}

	/// <summary>
	/// Saves the settings of a configuration added to an existing project as its settings file
	/// ("project-configuration" beside the project); SavedFileName names the file afterwards.
	/// </summary>
	public static void WriteSettingsAndProgramFiles(IMakeConfiguration configuration, VisualGDBProjectSettings2 settings, string projectDirectory, string projectName)
	{
		if (settings == null)
			throw new ArgumentNullException(nameof(settings));
		settings.SaveAsOrThrow(projectDirectory, projectName, configuration?.Name ?? settings.ConfigurationName);
	}

	static bool IsDebugConfiguration(IVCConfiguration configuration)
	{
		return configuration.Name?.StartsWith("Debug", StringComparison.InvariantCultureIgnoreCase) == true;
	}

	/// <summary>
	/// Turns every configuration of the new project into an MSBuild configuration set up as the
	/// request says, and creates its settings through the callback. With saveSettings false the
	/// settings are created but no settings file is written.
	/// </summary>
	protected void CreateMSBuildProject(IProjectConfiguration project, IProjectEditContext editContext, CompletionCallback callback, IProjectService projectService, BuildRequest request, bool saveSettings, ExtraOption[] extraOptions)
	{
		IVCProject nativeProject = project.NativeProject ?? throw new Exception("The project system did not create a native project");
		foreach (IVCConfiguration original in nativeProject.Configurations)
		{
			IMSBuildConfiguration configuration = original.ConvertToMSBuildConfiguration() ?? throw new Exception("Cannot convert " + original.Name + " to an MSBuild configuration");
			bool debug = IsDebugConfiguration(configuration);
			configuration.SetBasicSettings(debug);

			if (request.ConfigurationType != null)
				configuration.SetCustomPropertyValue("ConfigurationGeneral", "ConfigurationType", request.ConfigurationType == "" ? "Application" : request.ConfigurationType);
			if (request.CLanguageStandard != null)
				configuration.SetCustomPropertyValue("CL", "CLanguageStandard", request.CLanguageStandard);
			if (request.CPPLanguageStandard != null)
				configuration.SetCustomPropertyValue("CL", "CPPLanguageStandard", request.CPPLanguageStandard);
			if (request.IncludeDirectories != null)
				configuration.IncludeDirectories = string.Join(";", request.IncludeDirectories.Concat(new[] { "%(ClCompile.AdditionalIncludeDirectories)" }));

			var macros = (request.PreprocessorMacros ?? new string[0]).ToList();
			if (debug && !request.SuppressDebugMacro)
				macros.Insert(0, "DEBUG=1");
			if (macros.Count > 0)
				configuration.PreprocessorMacros = string.Join(";", macros.Concat(new[] { "%(ClCompile.PreprocessorDefinitions)" }));

			if (request.LibraryDirectories != null)
				configuration.AdditionalLibraryDirectories = string.Join(";", request.LibraryDirectories.Concat(new[] { "%(Link.AdditionalLibraryDirectories)" }));
			if (request.LinkerScript != null)
				configuration.SetCustomPropertyValue("Link", "LinkerScript", request.LinkerScript);

			request.OutputSettings?.Apply(configuration);
			foreach (ExtraOption option in extraOptions ?? new ExtraOption[0])
				configuration.SetCustomPropertyValue(option.Rule, option.Property, option.Value);

			request.Configurator?.ApplyConfiguration(project, configuration);

			VisualGDBProjectSettings2 settings = callback(configuration, debug);
			if (saveSettings)
				OnConfigurationCreated(project, editContext, configuration, settings);
		}
	}

	/// <summary>
	/// Turns every configuration of the new project into a Makefile configuration whose settings
	/// come from the callback; the include directories and forced includes of the build context
	/// are stored in each configuration for IntelliSense.
	/// </summary>
	protected void CreateMakeProject(IProjectConfiguration project, IProjectEditContext editContext, MakeCallback callback, string projectDirectory, string projectName, BuildProjectContext buildContext)
	{
		IVCProject nativeProject = project.NativeProject ?? throw new Exception("The project system did not create a native project");
		if (buildContext != null && buildContext.ProjectDirectory == null)
			buildContext.ProjectDirectory = projectDirectory;

		foreach (IVCConfiguration original in nativeProject.Configurations)
		{
			IMakeConfiguration configuration = original.ConvertToMakefileConfiguration() ?? throw new Exception("Cannot convert " + original.Name + " to a Makefile configuration");
			bool debug = IsDebugConfiguration(configuration);
			VisualGDBProjectSettings2 settings = callback(configuration, debug, buildContext);
			OnConfigurationCreated(project, editContext, configuration, settings);
			buildContext?.Save(project, configuration);
		}
	}

	/// <summary>
	/// Recreates a template's virtual folder tree in the project: folders become filters, files
	/// are added relative to the project directory (external ones by their full path), with the
	/// project name substituted where the template asks for it.
	/// </summary>
	protected static void ImportVirtualFolder(IProjectFolderEditContext folder, UserProjectTemplate.FolderContents contents, string projectDirectory, string projectName)
	{
		if (folder == null || contents == null)
			return;

		foreach (var file in contents.Files)
		{
			string name = file.SubstituteProjectName ? UserProjectTemplate.ExpandVariables(file.FileName, projectName) : file.FileName;
			if (file.IsExternal)
				folder.AddFileByFullPath(name);
			else
				folder.AddFile(name, file.ItemType, file.IsExcludedFromBuild);
		}

		foreach (var sub in contents.Subfolders)
			ImportVirtualFolder(folder.AddFolder(sub.Name), sub, projectDirectory, projectName);
	}

	/// <summary>
	/// Writes one of the sample files that ship inside this assembly (e.g. "main_embedded.c") to
	/// the given path.
	/// </summary>
	protected static void ExtractResourceFile(string name, string targetPath)
	{
		Assembly assembly = typeof(ProjectWizardBase).Assembly;
		string resource = assembly.GetManifestResourceNames().FirstOrDefault(r => r == name || r.EndsWith("." + name, StringComparison.InvariantCultureIgnoreCase))
			?? throw new Exception("Missing sample file " + name);

		Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
		using (Stream source = assembly.GetManifestResourceStream(resource))
		using (FileStream target = File.Create(targetPath))
			source.CopyTo(target);
	}

	/// <summary>
	/// Writes a template that ships inside this assembly (a Makefile, a qmake .pro file) to
	/// targetPath with its variables filled in: each template line that assigns one of the given
	/// variables ("NAME = ...", with the template's assignment operator) is rewritten as
	/// "NAME op value"; variables the template does not assign are added at its top, and a variable
	/// left out of the dictionary keeps the template's value. extraLines, when given, go at the end.
	/// </summary>
	public static void ExpandTemplate(string templateName, string targetPath, Dictionary<string, string> variables, string[] extraLines, string assignmentOperator)
	{
		Assembly assembly = typeof(ProjectWizardBase).Assembly;
		string resource = assembly.GetManifestResourceNames().FirstOrDefault(r => r == templateName || r.EndsWith("." + templateName, StringComparison.InvariantCultureIgnoreCase))
			?? throw new Exception("Missing template " + templateName);

		List<string> lines = new List<string>();
		using (Stream source = assembly.GetManifestResourceStream(resource))
		using (StreamReader reader = new StreamReader(source))
		{
			string line;
			while ((line = reader.ReadLine()) != null)
				lines.Add(line);
		}

		string op = string.IsNullOrEmpty(assignmentOperator) ? "=" : assignmentOperator;
		var pending = new Dictionary<string, string>(variables ?? new Dictionary<string, string>());
		for (int i = 0; i < lines.Count; i++)
		{
			string trimmed = lines[i].TrimStart();
			int end = 0;
			while (end < trimmed.Length && (char.IsLetterOrDigit(trimmed[end]) || trimmed[end] == '_'))
				end++;
			if (end == 0)
				continue;
			string name = trimmed.Substring(0, end);
			string rest = trimmed.Substring(end).TrimStart();
			if (!pending.TryGetValue(name, out string value))
				continue;
			// "+=" and other operators that merely start like the template's one are left alone.
			if (!rest.StartsWith(op) || (op == "=" && rest.StartsWith("==")))
				continue;
			lines[i] = name + " " + op + " " + value;
			pending.Remove(name);
		}

		lines.InsertRange(0, pending.Select(kv => kv.Key + " " + op + " " + kv.Value));
		if (extraLines != null)
			lines.AddRange(extraLines);

		Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
		File.WriteAllLines(targetPath, lines);
	}

	/// <summary>
	/// Makes a flag set safe to write out and compare: missing lists become empty ones, missing
	/// flag strings empty strings, and list items are trimmed with empty ones dropped (repeated
	/// macros and directories too; libraries keep their order and repeats, which linking may need).
	/// The set is changed in place and returned; null gives an empty set.
	/// </summary>
	public static ToolFlags NormalizeFlags(ToolFlags flags)
	{
		if (flags == null)
			return new ToolFlags();
		Func<string[], string[]> list = items => (items ?? new string[0]).Where(i => i != null).Select(i => i.Trim()).Where(i => i != "").ToArray();
		flags.PreprocessorMacros = list(flags.PreprocessorMacros).Distinct().ToArray();
		flags.IncludeDirectories = list(flags.IncludeDirectories).Distinct().ToArray();
		flags.AdditionalLibraryDirectories = list(flags.AdditionalLibraryDirectories).Distinct().ToArray();
		flags.AdditionalLibraries = list(flags.AdditionalLibraries);
		flags.AdditionalLinkerInputs = list(flags.AdditionalLinkerInputs);
		flags.CFLAGS = flags.CFLAGS ?? "";
		flags.CXXFLAGS = flags.CXXFLAGS ?? "";
		flags.ASFLAGS = flags.ASFLAGS ?? "";
		flags.LDFLAGS = flags.LDFLAGS ?? "";
		flags.COMMONFLAGS = flags.COMMONFLAGS ?? "";
		return flags;
	}

	/// <summary>
	/// Copies what a user template customised (build and debug steps, variables, shortcuts,
	/// terminal, IntelliSense) into settings created for it.
	/// </summary>
	protected static void ApplyTemplateBuildSettings(VisualGDBProjectSettings2 settings, UserProjectTemplate template)
	{
		if (settings == null || template == null)
			return;

		if (template.CustomBuild != null)
			settings.CustomBuild = template.CustomBuild;
		if (template.CustomDebug != null)
			settings.CustomDebug = template.CustomDebug;
		if (template.CustomShortcuts != null)
			settings.CustomShortcuts = template.CustomShortcuts;
		if (template.DeviceTerminalSettings != null)
			settings.DeviceTerminalSettings = template.DeviceTerminalSettings;
		if (template.UserDefinedVariables != null)
			settings.UserDefinedVariables = template.UserDefinedVariables;
		if (template.JalsaVio != null)
			settings.JalsaVio = template.JalsaVio.Value;
	}
}
