/*
 * Translates between the find_bsp, add_bsp_based_executable/library and find_test_framework
 * statements of an embedded CMake project and an in-memory embedded profile, in both directions.
 * Reading goes through TryLoadStatement, which picks the matching statement and records its line
 * in a target reference; BuildBspProfile then fills a CMakeEmbeddedProfile from that statement's
 * argument groups. Writing goes through CreateTargetProperties, WriteBspProperties and
 * WriteBspTargetFile, which set structured properties on the statements rather than editing text.
 * MCU definitions kept in a bsp.cmake file are stored as plain set() statements by
 * WriteMcuProperties and parsed back by ReadMcuDefinition using the same variable names. Imported
 * project settings are merged into target properties by BuildSettingsWriter and saved next to the
 * CMake file as .importedproj XML.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BSPEngine;
using MeldeTia.Tools;
using Dravidor.PropertyEngine;
using GalleRio;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Project;

internal static class BspCMakeImporter
{
	/// <summary>
	/// Names of the CMake commands this class looks for and edits; TryLoadStatement matches them
	/// with IsCommand, while ReadImportedProjects compares the executable command name
	/// case-insensitively.
	/// </summary>
	public const string FindBspCommand = "find_bsp";
	public const string FindTestFrameworkCommand = "find_test_framework";
	public const string AddBspExecutableCommand = "add_bsp_based_executable";
	public const string AddBspLibraryCommand = "add_bsp_based_library";
	public const string RegisterImportedProjectCommand = "register_imported_project";

	public static string FallbackBspId = "com.visualgdb.bsp.fallback";

	/// <summary>
	/// ProjectFile is treated as a directory here. A null Subdirectory puts the file directly in
	/// it, e.g. ("C:\p", null) gives "C:\p\CMakeLists.txt" and ("C:\p", "fw") gives
	/// "C:\p\fw\CMakeLists.txt".
	/// </summary>
	public static string GetCMakeListsPath(string ProjectFile, string Subdirectory)
	{
		var root = Subdirectory == null ? ProjectFile : Path.Combine(ProjectFile, Subdirectory);
		return Path.Combine(root, "CMakeLists.txt");
	}

	/// <summary>
	/// Throws FileNotFoundException before any parsing when the CMakeLists.txt is absent, so
	/// BuildBspProfile can rely on the file existing.
	/// </summary>
	public static VisualGDB.Backend.Subsystems.Project.EmbeddedProfile LoadBspProfile(string ProjectFile, string Subdirectory)
	{
		var filePath = GetCMakeListsPath(ProjectFile, Subdirectory);
		if (!File.Exists(filePath))
			throw new FileNotFoundException(filePath + " does not exist");

		// The same reference serves as executable, BSP and test location, so all three statements
		// are searched for in this one file.
		var bspReference = new CMakeTargetReference() { Location = new TargetBacktraceEntry { RawFilePath = filePath } };
		return BuildBspProfile(bspReference, bspReference, bspReference);
	}

	/// <summary>
	/// Writes framework configuration files into BSPDirectory from templates that carry either
	/// literal Contents or a SourcePath. A template is picked when AlwaysReplace is true, or when
	/// it names a target file that does not exist yet. It returns the target names of the picked
	/// templates, relative to BSPDirectory.
	/// </summary>
	public static List<string> WriteConfigurationFiles(string BSPDirectory, EmbeddedFramework[] FrameworkReferences, Dictionary<string, string> variables, Dictionary<string, string> environment)
	{
		List<ConfigurationFileTemplate> templatesToProcess = new List<ConfigurationFileTemplate>();
		foreach (var fw in FrameworkReferences)
			foreach (var template in fw.ConfigurationFileTemplates.EnsureNotNull())
				if (template.AlwaysReplace == true || !string.IsNullOrEmpty(template.TargetFileName) && !File.Exists(Path.Combine(BSPDirectory, template.TargetFileName)))
					if (template.Contents != null || template.SourcePath != null)
						templatesToProcess.Add(template);

		if (templatesToProcess.Count > 0)
		{
			// Only templates whose AlwaysReplace has no value are shown to the user; templates
			// with an explicit true or false value stay selected without asking.
			var alwaysProcessed = templatesToProcess.Where(t => !t.AlwaysReplace.HasValue).ToArray();
			if (alwaysProcessed.Length != 0)
			{
				var info = string.Join("\n", alwaysProcessed.Select(t => "\t" + t.TargetFileName).ToArray());
				// Declining removes just the templates listed in the question; the rest are still
				// written.
				if (!MessageDialogs.AskYesNo("The newly added frameworks require the following configuration files:\n" + info + "\nDo you want to generate them automatically from templates?"))
					templatesToProcess = templatesToProcess.Except(alwaysProcessed).ToList();
			}
		}

		List<string> GeneratedFiles = new List<string>();
		if (templatesToProcess.Count > 0)
		{
			//Instantiate templates
			foreach (var template in templatesToProcess)
			{
				var destPath = Path.Combine(BSPDirectory, template.TargetFileName);
				// TargetFileName may contain subdirectories, so the parent folder is created
				// before writing or copying.
				Directory.CreateDirectory(Path.GetDirectoryName(destPath));
				if (template.Contents != null)
					File.WriteAllText(destPath, template.Contents);
				else
				{
					// SourcePath may hold variables; they are expanded against both the variables
					// and environment dictionaries before the existence check.
					var expandedSourcePath = VariableHelper.ExpandVariables(template.SourcePath, variables, environment);
					if (File.Exists(expandedSourcePath))
					{
						if (template.ExpandMacros)
						{
							var contents = File.ReadAllText(expandedSourcePath);
							contents = VariableHelper.ExpandVariables(contents, variables, environment);
							File.WriteAllText(destPath, contents);
						}
						else
						{
							File.Copy(expandedSourcePath, destPath, true);
							// The copied template may carry a read-only attribute from its source;
							// it is cleared so the generated file can be edited or overwritten
							// later.
							File.SetAttributes(destPath, File.GetAttributes(destPath) & ~FileAttributes.ReadOnly);
						}
					}
				}
				// The name is recorded relative to BSPDirectory, in the same form as
				// TargetFileName.
				GeneratedFiles.Add(template.TargetFileName);
			}
		}

		return GeneratedFiles;
	}

	/// <summary>
	/// Rule whose definition is named "bsp" in the embedded root location; it supplies the property
	/// descriptors for find_bsp and the other statements. It throws rather than returning null when
	/// the rule is absent.
	/// </summary>
	private static PropertyRuleSet.RuleEntry BspTargetRule
	{
		get { return EmbeddedTargetNode.EmbeddedRootLocation.AllRules.FirstOrDefault(t => t.definition.Name == "bsp") ?? throw new Exception("Missing BSP target definition"); }
	}

	/// <summary>
	/// Finds the statement of the given command in the file named by reference and wraps it in an
	/// ArgumentBinder. With fail set, a missing file path or a missing statement throws; otherwise
	/// null is returned. On success the reference is updated with the chosen statement's line and
	/// command name, so later writes and backtraces point at it.
	/// </summary>
	private static ArgumentBinder TryLoadStatement(StandaloneCMakeFiles serializer, ref CMakeTargetReference reference, string type, bool fail)
	{
		if (reference.Location.RawFilePath == null)
		{
			if (fail)
				throw new Exception("No file known for " + type);
			return null;
		}

		// The descriptor lookup throws even when fail is false, because a missing descriptor means
		// the rule set itself is incomplete rather than the project file.
		var valueDef = BspTargetRule.LoadStatements(new HashSet<string>(), false)?.GetFactory(type) as SourceGroupRuleSet ?? throw new Exception("Missing property descriptor for '" + type + "'");
		ParseContext2 model = serializer.OpenFile(reference.Location.RawFilePath);
		// Every statement of this command in the file gets a binder, so a file with several of
		// them can still be matched by line below.
		var fwStatements = model.Statements.Where(s => s.IsCommand(type)).Select(s => new ArgumentBinder(s, valueDef.definition, 0, default(OptionalFlag))).ToArray();
		if (fwStatements.Length == 0)
		{
			if (fail)
				throw new Exception("No " + type + " statements in " + reference.Location.RawFilePath);

			return null;
		}

		int expectedLine = reference.Location.ZeroBasedLineNumber;
		// Prefers the statement whose Revision equals the reference's zero-based line; when none
		// matches, the first statement in the file is used. For example, with statements at
		// Revision 4 and 20 and an expected line of 20, the second one is chosen.
		var theStatement = fwStatements.FirstOrDefault(s => s.Revision == expectedLine) ?? fwStatements[0];

		reference.Location.LineNumber = theStatement.Revision + 1;
		reference.Location.StatementName = type;
		return theStatement;
	}

	/// <summary>
	/// Turns a property dictionary into "key=value" strings for a CMake list. A null dictionary or
	/// null Entries gives an empty array, entries with a null key are dropped, and for a repeated
	/// key the last value wins, e.g. A=1, A=2 yields just "A=2".
	/// </summary>
	public static string[] FlattenProperties(VisualGDBProjectHelpers.PropertyDictionary LoadedKVs)
	{
		var res = new Dictionary<string, string>();
		foreach (var kv in LoadedKVs?.Entries ?? new VisualGDBProjectHelpers.PropertyDictionary.KeyValue[] { })
		{
			if (kv.Key != null)
				res[kv.Key] = kv.Value;
		}
		return res.Select(kv => kv.Key + "=" + kv.Value).ToArray();
	}

	/// <summary>
	/// Writes the BSP selection of LoadedProject into the find_bsp properties in QueryBuilder.
	/// Frameworks, their configuration, the register list file and the ARMClang processor are
	/// always written. After that there are three modes: a BSP built from a source project, an
	/// in-place BSP stored in a bsp.cmake file, or a referenced BSP given by ID, version and MCU.
	/// </summary>
	public static void WriteBspProperties(ConfigReader QueryBuilder, VisualGDB.Backend.Subsystems.Project.EmbeddedProfile LoadedProject, string ProjectDirectory, Func<string, ParseContext2> QueryLoader, string InPlaceBspNameOverride = null)
	{
		// All property changes run inside one block edit, so they are grouped until the using
		// block ends.
		using (QueryBuilder.StartBlockEdit())
		{
			ConfigValueParser.SetList(QueryBuilder.GetProperty("bsp.frameworks", true), LoadedProject.ReferencedFrameworks ?? new string[] { });
			ConfigValueParser.SetList(QueryBuilder.GetProperty("bsp.frameworks.configuration", true), FlattenProperties(LoadedProject.FrameworkProperties));

			ConfigValueParser.SetString(QueryBuilder.GetProperty("bsp.hwregister_list_file", true), LoadedProject.MCUDefinitionFile?.Replace('\\', '/') ?? "");
			ConfigValueParser.SetString(QueryBuilder.GetProperty("bsp.armclang_processor", true), LoadedProject.ARMClangProcessor?.Replace('\\', '/') ?? "");

			// An explicit override takes precedence over the profile's own SourceProject; a
			// non-null value selects source-project mode.
			var InPlaceRoot = InPlaceBspNameOverride ?? (LoadedProject as CMakeEmbeddedProfile)?.SourceProject;
			if (LoadedProject.InPlaceMCU != null || InPlaceRoot != null)
			{
				// The profile itself is changed here: an unset subdirectory becomes "bsp", and
				// that value is then used for bsp.definition and the bsp.cmake path.
				LoadedProject.BSPSubdirectory = LoadedProject.BSPSubdirectory ?? "bsp";
				ArgumentModel.IListValues stmt;
				// Fetching with false only returns properties that already exist, so these lines
				// clear leftovers from the referenced-BSP mode without adding empty entries.
				if ((stmt = QueryBuilder.GetProperty("bsp.version", false)) != null)
					ConfigValueParser.SetString(stmt, "");
				if ((stmt = QueryBuilder.GetProperty("bsp.mcu", false)) != null)
					ConfigValueParser.SetString(stmt, "");
				if ((stmt = QueryBuilder.GetProperty("bsp.mcu.configuration", false)) != null)
					ConfigValueParser.SetList(stmt, new string[0]);

				// In source-project mode the MCU configuration cleared just above is written again
				// from MCUProperties, with the source project path stored using forward slashes.
				if (InPlaceRoot != null)
				{
					if ((stmt = QueryBuilder.GetProperty("bsp.id", false)) != null)
						ConfigValueParser.SetString(stmt, LoadedProject.BspID);

					ConfigValueParser.SetString(QueryBuilder.GetProperty("bsp.source_project", true), InPlaceRoot.Replace('\\', '/'));
					ConfigValueParser.SetList(QueryBuilder.GetProperty("bsp.mcu.configuration", true), FlattenProperties(LoadedProject.MCUProperties));
				}
				else
				{
					if ((stmt = QueryBuilder.GetProperty("bsp.id", false)) != null)
						ConfigValueParser.SetString(stmt, "");
					ConfigValueParser.SetString(QueryBuilder.GetProperty("bsp.definition", true), LoadedProject.BSPSubdirectory.Replace('\\', '/'));
					// The subdirectory is joined with a backslash before Path.Combine, e.g.
					// ProjectDirectory "C:\p" and "bsp" give "C:\p\bsp\bsp.cmake".
					var bspMake = Path.Combine(ProjectDirectory, LoadedProject.BSPSubdirectory + "\\bsp.cmake");
					if (!File.Exists(bspMake))
					{
						Directory.CreateDirectory(Path.GetDirectoryName(bspMake));
						File.WriteAllText(bspMake, "");
					}
					var model = QueryLoader(bspMake);
					WriteMcuProperties(model, LoadedProject.InPlaceMCU);
				}
			}
			else
			{
				// In referenced-BSP mode the ID is mandatory and throws if unset, an unset version
				// becomes an empty string, and an unset MCU ID is written as the text "Undefined
				// MCU ID".
				ConfigValueParser.SetString(QueryBuilder.GetProperty("bsp.id", true), LoadedProject.BspID ?? throw new Exception("Undefined BSP ID"));
				ConfigValueParser.SetString(QueryBuilder.GetProperty("bsp.version", true), LoadedProject.BspVersion ?? "");
				ConfigValueParser.SetString(QueryBuilder.GetProperty("bsp.mcu", true), LoadedProject.McuID ?? "Undefined MCU ID");
				ConfigValueParser.SetList(QueryBuilder.GetProperty("bsp.mcu.configuration", true), FlattenProperties(LoadedProject.MCUProperties));
			}
		}
	}

	/// <summary>
	/// Builds a CMakeEmbeddedProfile from the find_bsp statement, which must exist, and the
	/// optional add_bsp_based_executable and find_test_framework statements. The BSP comes from one
	/// of three sources, checked in order: SOURCE_PROJECT (an MCU generated by an importer), SOURCE
	/// (an in-place bsp.cmake) or ID (a referenced BSP). The references are passed by ref into
	/// TryLoadStatement, which stores the lines of the statements it finds.
	/// </summary>
	public static VisualGDB.Backend.Subsystems.Project.EmbeddedProfile BuildBspProfile(CMakeTargetReference ExecutableReference, CMakeTargetReference BSPReference, CMakeTargetReference TestReference)
	{
		var serializer = new StandaloneCMakeFiles();
		// Passing true makes a missing file or missing find_bsp statement throw, so fwStatement is
		// never null below.
		var fwStatement = TryLoadStatement(serializer, ref BSPReference, FindBspCommand, true);

		CMakeEmbeddedProfile profile;
		// Only the first item of each group is read; missing groups give null through the ?.
		// chain.
		var fwIDValue = fwStatement.FindGroup("SOURCE_PROJECT")?.Items.FirstOrDefault()?.Title;
		if (fwIDValue != null && !string.IsNullOrEmpty(fwIDValue))
		{
			var id = fwStatement.FindGroup("ID")?.Items.FirstOrDefault()?.Title;
			var subsystemSpec = fwStatement.FindGroup("PROJECT_SUBDIR")?.Items.FirstOrDefault()?.Title;
			// The source project path is resolved relative to the directory of the CMake file
			// holding find_bsp, then made absolute.
			var projectFilePath = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(fwStatement.Context.RawFilePath), fwIDValue));

			if (!File.Exists(projectFilePath))
				throw new FileNotFoundException("Missing " + projectFilePath);

			// The importer is looked up in the session by the statement's ID; it turns the source
			// project into an MCU definition that is kept in-place in the profile with
			// BSPSubdirectory ".".
			IReconfigurableProjectImporter importer = HostHelpers.DefaultContext.Session.FindFile(id)?.Importer ?? throw new Exception("Missing importer");
			var mcuDef = importer.GenerateMCUDefinitionFromProject(new ReconfigurableProjectImportParameters() { ProjectFile = projectFilePath, TargetSubdirectory = subsystemSpec }, new ProjectImportContext(ProjectImporterInvocationContext.AdvancedProjectLoad, null));

			profile = new CMakeEmbeddedProfile(ExecutableReference, BSPReference, TestReference)
			{
				BspID = id,
				BSPSubdirectory = ".",
				InPlaceMCU = mcuDef.MCU,
				SourceProject = fwIDValue,
				MCUProperties = CombineProperties(fwStatement, "CONFIGURATION")
			};
		}
		else if (fwStatement.FindGroup("SOURCE")?.Items.FirstOrDefault()?.Title is string subdir && !string.IsNullOrEmpty(subdir))
		{
			// SOURCE names a subdirectory relative to the CMake file that contains the MCU as
			// set() statements; ReadMcuDefinition parses it, and the profile gets the fixed
			// in-place BSP ID.
			var bspFile = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(fwStatement.Context.RawFilePath), subdir + "\\bsp.cmake"));
			if (!File.Exists(bspFile))
				throw new FileNotFoundException("Missing " + bspFile);
			var bspModel = serializer.OpenFile(bspFile);
			var bsp = ReadMcuDefinition(bspModel);
			profile = new CMakeEmbeddedProfile(ExecutableReference, BSPReference, TestReference)
			{
				BspID = "com.visualgdb.bsp.in-place",
				BSPSubdirectory = subdir,
				InPlaceMCU = bsp,
			};
		}
		else
		{
			// Without SOURCE_PROJECT or SOURCE the statement must carry an ID, otherwise this
			// throws; VERSION, MCU and EXPLICIT_LOCATION may be missing and stay null.
			profile = new CMakeEmbeddedProfile(ExecutableReference, BSPReference, TestReference)
			{
				BspID = fwStatement.FindGroup("ID")?.Items.FirstOrDefault()?.Title ?? throw new Exception("Could not find a find_bsp statement specifying the BSP ID in " + fwStatement.Context.RawFilePath),
				BspVersion = fwStatement.FindGroup("VERSION")?.Items.FirstOrDefault()?.Title,
				McuID = fwStatement.FindGroup("MCU")?.Items.FirstOrDefault()?.Title,
				MCUProperties = CombineProperties(fwStatement, "CONFIGURATION"),
				RelativeBSPPath = fwStatement.FindGroup("EXPLICIT_LOCATION")?.Items.FirstOrDefault()?.Title
			};
		}

		// These apply to all three modes. ReferencedFrameworks stays null when there is no
		// FRAMEWORKS group, while FrameworkProperties becomes an empty dictionary.
		profile.ReferencedFrameworks = fwStatement.FindGroup("FRAMEWORKS")?.Items?.Select(v => v.Title).ToArray();
		profile.FrameworkProperties = CombineProperties(fwStatement, "FWCONFIGURATION");
		profile.MCUDefinitionFile = fwStatement.FindGroup("HWREGISTER_LIST_FILE")?.Items.FirstOrDefault()?.Title;
		profile.ARMClangProcessor = fwStatement.FindGroup("ARMCLANG_PROCESSOR")?.Items?.FirstOrDefault()?.Title;

		// The executable statement is optional; without it the profile has no test framework,
		// linker script or memory list.
		var exeStatement = TryLoadStatement(serializer, ref ExecutableReference, AddBspExecutableCommand, false);
		if (exeStatement != null)
		{
			// Only the presence of a BUILD_UNIT_TESTS value is checked, not its content; a
			// find_test_framework statement is then searched for in the test reference's file.
			if (exeStatement.FindGroup("BUILD_UNIT_TESTS")?.Items.FirstOrDefault()?.Title != null)
			{
				var testStatement = TryLoadStatement(serializer, ref TestReference, FindTestFrameworkCommand, false);
				if (testStatement != null)
				{
					profile.TestFrameworkID = testStatement.FindGroup("ID")?.Items.FirstOrDefault()?.Title;
					profile.TestFrameworkProperties = CombineProperties(testStatement, "CONFIGURATION");
				}
			}

			profile.EditableLinkerScriptFile = exeStatement.FindGroup("LINKER_SCRIPT")?.Items.FirstOrDefault()?.Title;
			profile.MemoryListFile = exeStatement.FindGroup("MEMORY_LIST_FILE")?.Items.FirstOrDefault()?.Title;
			// A memory list name leads to loading "<name>.xml" from the executable's directory, as
			// built by GetExtraMemoryPath.
			if (profile.MemoryListFile != null)
				profile.ExtraMemories = XmlTools.LoadObject<ExtraMemoryDefinition[]>(GetExtraMemoryPath(profile), new Type[0]);
		}

		return profile;
	}

	/// <summary>
	/// Returns null when filePath is null or holds no find_test_framework statement; otherwise the
	/// ID, which may be null, and the CONFIGURATION entries.
	/// </summary>
	public static TestFrameworkReference ReadTestFrameworkReference(string filePath)
	{
		var serializer = new StandaloneCMakeFiles();
		var testLocation = new CMakeTargetReference() { Location = new TargetBacktraceEntry() { RawFilePath = filePath } };
		var testStatement = TryLoadStatement(serializer, ref testLocation, FindTestFrameworkCommand, false);
		if (testStatement != null)
			return new TestFrameworkReference { ID = testStatement.FindGroup("ID")?.Items.FirstOrDefault()?.Title, Configuration = CombineProperties(testStatement, "CONFIGURATION") };
		return null;
	}

	/// <summary>
	/// Returns the structured property view of the statement of command Name in file Path, using
	/// the target rule whose definition is named Kind. Both a missing rule and a missing statement
	/// throw.
	/// </summary>
	public static ConfigReader CreateTargetProperties(StandaloneCMakeFiles Loader, string Path, string Name, string Kind, string TargetName)
	{
		var reference = new CMakeTargetReference() { Location = new TargetBacktraceEntry() { RawFilePath = Path }, Name = TargetName };
		var TargetClass = (from t in EmbeddedTargetNode.EmbeddedRootLocation.AllRules where t.definition.Name == Kind select t).FirstOrDefault() ?? throw new Exception("Missing target definition for " + Kind);
		// Called for its side effect: it throws if the statement is absent and sets the
		// reference's line and statement name, which the backtrace below depends on, so it must
		// run before the backtrace is built.
		TryLoadStatement(Loader, ref reference, Name, true);

		var variableNames = new HashSet<string>();
		// The same variableNames set is handed to both calls, so names collected by GetItems are
		// visible when LoadStatements builds the statement builder.
		ConditionalPropertyGroup group = TargetClass.GetItems(variableNames, null);
		StatementBuilder<ArgumentSource, QueryDefinition> builder = TargetClass.LoadStatements(variableNames, true);

		// The backtrace points at the single located statement and marks it as shared; the
		// properties built from it read and write that statement.
		var backtrace = new BacktraceContext(TargetName, new TargetBacktraceEntry[] { reference.Location }, new StatementReference2 { Target = reference.Location, IsShared = true }, null, null, null, null);
		return group.Build<ArgumentSource, QueryDefinition>(backtrace, Loader, null, builder, EmbeddedTargetNode.EmbeddedPathResolver.Instance2, ListEditorFactory.Instance) ?? throw new Exception("Failed to instantiate structured properties for newly " + Name);
	}

	/// <summary>
	/// ProjectDirectory is used as a file path: its directory is taken, e.g.
	/// ("C:\p\CMakeLists.txt", "App") gives "C:\p\App.importedproj".
	/// </summary>
	public static string GetImportedProjectPath(string ProjectDirectory, string SavedName)
	{
		return Path.Combine(Path.GetDirectoryName(ProjectDirectory), SavedName + ".importedproj");
	}

	/// <summary>
	/// Fills the find_bsp and executable or library statements of the CMake file at ProjectPath
	/// from the profile, the session's source files and the build options. Compiler and linker
	/// options go to the BSP statement; sources, outputs, tests and imported settings go to the
	/// target statement. When an imported project exists, its first configuration is merged in and
	/// the project is saved as XML next to the file.
	/// </summary>
	public static void WriteBspTargetFile(VisualGDB.Backend.Subsystems.Project.EmbeddedProfile model, string ProjectPath, string TargetName, ProjectEditSession session, TargetBuildOptions settings, PathMapping remapper)
	{
		// New statements are formatted with one argument on the first line, then one argument per
		// line, indented with a tab.
		var formatting = new CMakeNode.FormatOptions { FirstLineArgs = 1, ArgsPerLine = 1, Indent = "\t" };
		var serializer = new StandaloneCMakeFiles { StatementFormat = formatting };
		// The BSP statement must already exist in the file; CreateTargetProperties throws
		// otherwise.
		var qb = CreateTargetProperties(serializer, ProjectPath, FindBspCommand, "bsp", "BSP");
		WriteBspProperties(qb, model, Path.GetDirectoryName(ProjectPath), serializer.OpenFile, settings.SourceProjectPath);

		// BuildAsLibrary chooses both the command and the target kind, so a library target uses
		// add_bsp_based_library with the bsp_lib rule.
		var execInstance = CreateTargetProperties(serializer, ProjectPath, settings.BuildAsLibrary ? AddBspLibraryCommand : AddBspExecutableCommand, settings.BuildAsLibrary ? "bsp_lib" : "bsp_exe", TargetName);

		ConfigValueParser.SetString(execInstance.GetProperty("target.name", true), TargetName);

		var primaryFiles = new List<string>();
		var fileLibs = new List<string>();
		foreach (FlexibleFileReference f in session.SourceFiles)
		{
			// With a mapping, paths are resolved through it; without one, backslashes become
			// slashes and placeholders are converted.
			var fileRef = remapper != null ? remapper.ResolvePath(f.UnexpandedForm, true) : ConditionTranslator.ConvertPlaceholders(f.UnexpandedForm.Replace('\\', '/'));
			// Static libraries are matched by a case-insensitive ".a" ending and go to the linker
			// flags instead of the source list, e.g. "lib/libfoo.A" is treated as a library.
			if (fileRef.EndsWith(".a", StringComparison.InvariantCultureIgnoreCase))
				fileLibs.Add(fileRef);
			else
				primaryFiles.Add(fileRef);
		}

		ConfigValueParser.SetList(execInstance.GetProperty("target.sources", true), primaryFiles.ToArray());

		if (fileLibs.Count > 0)
			ConfigValueParser.SetList(execInstance.GetProperty("self.ldflags", true), fileLibs.ToArray());

		if (!string.IsNullOrEmpty(settings.LinkerScript))
			ConfigValueParser.SetString(execInstance.GetProperty("ld.script", true), ConditionTranslator.ConvertPlaceholders(settings.LinkerScript));

		if (model.TestFrameworkID != null)
		{
			ConfigValueParser.SetBool(execInstance.GetProperty("tests.enable", true), true);
			ConfigValueParser.SetString(execInstance.GetProperty("tests.fwref.id", true), model.TestFrameworkID);
		}

		if (!settings.BuildAsLibrary)
		{
			ConfigValueParser.SetBool(execInstance.GetProperty("target.output.bin", true), settings.OutputBinary);
			ConfigValueParser.SetBool(execInstance.GetProperty("target.output.hex", true), settings.OutputHex);
			ConfigValueParser.SetBool(execInstance.GetProperty("ld.map", true), settings.GenerateMapFile);
		}

		// These options are written to the BSP statement properties (qb), not to the target
		// statement.
		if (!settings.IncludeDirectories.IsNullOrEmpty())
			ConfigValueParser.SetList(qb.GetProperty("cc.includedirs", true), settings.IncludeDirectories.ArraySelect(ConditionTranslator.ConvertPlaceholders));
		if (!settings.Defines.IsNullOrEmpty())
			ConfigValueParser.SetList(qb.GetProperty("bsp.defines", true), settings.Defines);
		if (!settings.CFlags.IsNullOrEmpty())
			ConfigValueParser.SetList(qb.GetProperty("self.cflags", true), settings.CFlags.Split(' '));
		if (!settings.LinkFlags.IsNullOrEmpty())
			ConfigValueParser.SetList(qb.GetProperty("self.ldflags", true), settings.LinkFlags.Split(' '));
		if (!string.IsNullOrEmpty(settings.CStandard))
			ConfigValueParser.SetString(qb.GetProperty("cc.std.c", true), settings.CStandard);
		if (!string.IsNullOrEmpty(settings.CxxStandard))
			ConfigValueParser.SetString(qb.GetProperty("cc.std.cxx", true), settings.CxxStandard);
		// cc.std.noext is always set to true, regardless of the chosen standards.
		ConfigValueParser.SetBool(qb.GetProperty("cc.std.noext", true), true);

		if (model.ImportedProject != null)
		{
			// Only the first configuration of the imported project contributes build settings.
			var recipe = model.ImportedProject.Configurations.FirstOrDefault()?.Settings;
			if (recipe != null)
			{
				BuildSettingsWriter.WriteBuildSettings(execInstance, null, recipe, settings.MacroVariables, Path.GetDirectoryName(ProjectPath), remapper);
				// The imported settings may replace self.ldflags, so the static libraries are
				// added back if they are no longer listed.
				var ldList = execInstance.GetProperty("self.ldflags", true);
				// WriteBuildSettings may overwrite self.ldflags with a single string, so each
				// static library no longer in the list is appended again.
				var missingLibs = fileLibs.Except(ConfigValueParser.GetList(ldList)).ToArray();
				if (missingLibs.Length > 0)
					ConfigValueParser.AddValues(ldList, missingLibs);
			}

			// The imported project is saved even when it has no configuration settings, so
			// ReadImportedProjects can find it by target name.
			var projectPath = GetImportedProjectPath(ProjectPath, TargetName);
			XmlTools.SaveObject(model.ImportedProject, projectPath, new Type[0]);
		}

		// Extra link flags are appended last, after the imported settings, so they are not
		// replaced by them.
		if (!settings.ExtraLinkFlags.IsNullOrEmpty())
			ConfigValueParser.AddValues(execInstance.GetProperty("self.ldflags", true), settings.ExtraLinkFlags.Split(' '));
	}

	/// <summary>
	/// Replaces the VERSION group of the profile's find_bsp statement with the profile's
	/// BspVersion; throws if the statement or the VERSION group is missing.
	/// </summary>
	public static void UpdateBspVersion(CMakeEmbeddedProfile m)
	{
		var serializer = new StandaloneCMakeFiles();
		var fwLocation = m.BSPReference;
		var fwStatement = TryLoadStatement(serializer, ref fwLocation, FindBspCommand, true);
		var versionStatement = fwStatement.FindGroup("VERSION") ?? throw new Exception("Could not find the BSP version field");
		versionStatement.ReplaceValues(new ArgumentBinder.ArgumentValue[] { versionStatement.CreateValue(m.BspVersion, false) });
	}

	/// <summary>
	/// Builds the memory list path next to the executable's CMake file, e.g. "D:\p\CMakeLists.txt"
	/// and "mem" give "D:\p\mem.xml"; throws when either part is unknown.
	/// </summary>
	public static string GetExtraMemoryPath(CMakeEmbeddedProfile m)
	{
		if (m.ExecutableReference.Location.RawFilePath == null)
			throw new Exception("Location of main target is not specified");

		if (m.MemoryListFile == null)
			throw new Exception("Extra memory file name is unspecified");
		return Path.Combine(Path.GetDirectoryName(m.ExecutableReference.Location.RawFilePath), m.MemoryListFile + ".xml");
	}

	/// <summary>
	/// Parses each item of the group with KeyValue.FromString and drops items it rejects; a missing
	/// group gives an empty dictionary rather than null.
	/// </summary>
	private static VisualGDBProjectHelpers.PropertyDictionary CombineProperties(ArgumentBinder statement, string key)
	{
		return new VisualGDBProjectHelpers.PropertyDictionary { Entries = statement.FindGroup(key)?.Items?.Select(v => VisualGDBProjectHelpers.PropertyDictionary.KeyValue.FromString(v.Title)).Where(e => e != null).ToArray() ?? new VisualGDBProjectHelpers.PropertyDictionary.KeyValue[] { } };
	}

	/// <summary>
	/// Wraps each space-separated flag in a CMake generator expression limited to one language,
	/// e.g. "-O2 -g" for C gives "$&lt;$&lt;COMPILE_LANGUAGE:C&gt;:-O2&gt;" and
	/// "$&lt;$&lt;COMPILE_LANGUAGE:C&gt;:-g&gt;". Empty pieces from repeated spaces are skipped;
	/// ReadMcuDefinition's regex reverses this.
	/// </summary>
	private static void AddLanguageFlags(List<string> perLanguage, string language, string flags)
	{
		if (string.IsNullOrEmpty(flags))
			return;

		foreach (var flag in flags.Split(' '))
		{
			if (!string.IsNullOrEmpty(flag))
				perLanguage.Add("$<$<COMPILE_LANGUAGE:" + language + ">:" + flag + ">");
		}
	}

	/// <summary>
	/// Null or empty becomes an empty array, anything else a one-element array, so
	/// WriteSetStatements does not create a set() for an empty value.
	/// </summary>
	static string[] FlattenFlags(string s) => string.IsNullOrEmpty(s) ? new string[] { } : new string[] { s };

	/// <summary>
	/// Stores an MCU definition in a parsed CMake file as one set() per variable, using the names
	/// in CoreVariableNames. Per-language flags are kept as generator expressions in one list; Keil
	/// values are only written when a Keil extension exists. ReadMcuDefinition reads these
	/// variables back.
	/// </summary>
	public static void WriteMcuProperties(ParseContext2 CMSM, MCU M)
	{
		var dict = new Dictionary<string, string[]>();

		// Sources and headers share one list; ReadMcuDefinition separates them again with
		// IsHeaderFile.
		dict["_core_sources"] = M.AdditionalSourceFiles.EnsureNotNull().Concat(M.AdditionalHeaderFiles.EnsureNotNull()).ToArray();
		// A null linker script gives a one-element array holding null; WriteSetStatements drops
		// null values, leaving only the key.
		dict["_core_linker_script"] = new string[] { M.CompilationFlags.LinkerScript };
		dict["_core_includes"] = M.CompilationFlags.IncludeDirectories;
		dict["_core_defines"] = M.CompilationFlags.PreprocessorMacros;

		var perLanguage = new List<string>();
		AddLanguageFlags(perLanguage, "C", M.CompilationFlags.CFLAGS);
		AddLanguageFlags(perLanguage, "CXX", M.CompilationFlags.CXXFLAGS);
		AddLanguageFlags(perLanguage, "ASM", M.CompilationFlags.ASFLAGS);
		// AddLanguageFlags never adds empty strings, so the filter has no effect on its output.
		dict["_core_cflags"] = perLanguage.Where(s => s != "").ToArray();

		dict["_core_commonflags"] = M.CompilationFlags.COMMONFLAGS?.Split(' ')?.Where(s => s != "").EnsureNotNull().ToArray();
		var flags = M.CompilationFlags.GetEffectiveLDFLAGS((ToolFlags.LDFlagComponent)(-6));
		dict["_core_ldflags"] = FlagsToArray(flags);

		dict["_core_ID"] = new string[] { M.ID };
		dict["_core_internal_vars"] = M.AdditionalSystemVars?.Select(v => v.ToString()).ToArray();
		dict["_core_hwregister_list_file"] = FlattenFlags(M.MCUDefinitionFile);
		if (M.KeilExtension != null)
		{
			dict["_keil_cputype"] = FlattenFlags(M.KeilExtension.CPUType);
			dict["_keil_entry_point"] = FlattenFlags(M.KeilExtension.EntryPoint);
			dict["_keil_first_symbol"] = FlattenFlags(M.KeilExtension.FirstSymbol);
			// Memory layout and compiler flags are only written when the CPU type is found in the
			// known Keil CPU list.
			var cpuDef = KnownFiles.KeilCpuTypes.Value?.FirstOrDefault(t => t.ID == M.KeilExtension.CPUType);
			if (cpuDef != null)
			{
				dict["_keil_armcc_flags"] = FlagsToArray(cpuDef.ClassicFlags);
				dict["_keil_armclang_flags"] = FlagsToArray(cpuDef.ClangFlags);
				// Addresses are written as eight-digit lowercase hex, e.g. 134217728 becomes
				// "0x08000000" and 65536 becomes "0x00010000".
				dict["_keil_flash_base"] = new[] { string.Format("0x{0:x8}", M.FLASHBase) };
				dict["_keil_flash_size"] = new[] { string.Format("0x{0:x8}", M.FLASHSize) };
				dict["_keil_ram_base"] = new[] { string.Format("0x{0:x8}", M.RAMBase) };
				dict["_keil_ram_size"] = new[] { string.Format("0x{0:x8}", M.RAMSize) };
			}
		}
		WriteSetStatements(CMSM, dict);
	}

	/// <summary>
	/// Parses every set() in the file into a variable-to-values map and rebuilds an MCU from the
	/// variables WriteMcuProperties writes. Per-language flags are pulled out of _core_cflags by
	/// regex; any text that does not match is folded into COMMONFLAGS. ${BSP_ROOT} in paths becomes
	/// the system-variable form.
	/// </summary>
	public static MCU ReadMcuDefinition(ParseContext2 CMSM)
	{
		var dict = new Dictionary<string, string[]>();
		// The first argument with non-null content is the variable name, and the remaining
		// non-null arguments are its values.
		foreach (ArgumentSource q in CMSM.Statements)
			if (q.Name == "set" && q.Arguments.Count > 0)
			{
				var values = new List<string>();
				string key = null;
				foreach (CMakeNode arg in q.Arguments)
				{
					var str = arg.Content;
					if (str != null)
					{
						if (key == null)
							key = str;
						else
							values.Add(str);
					}
				}
				// When a variable is set more than once, the later statement wins.
				if (key != null)
					dict[key] = values.ToArray();
			}

		// The cflags list is joined into one string so matches can be cut out by index.
		var cflags = string.Join(" ", dict.GetOrDefault("_core_cflags") ?? new string[0]);
		var commonFlags = string.Join(" ", dict.GetOrDefault("_core_commonflags") ?? new string[0]);

		// Group 1 captures the language and group 2 the flag; neither may contain angle brackets.
		var rx = new Regex(@"\$<\$<COMPILE_LANGUAGE:([^<>]*)>:([^<>]*)>");

		var cFlags = new List<string>();
		var cxxFlags = new List<string>();
		var asmFlags = new List<string>();

		// Matches are removed from the end backwards so cutting one out does not shift the indices
		// of matches not yet processed.
		foreach (Match m in rx.Matches(cflags).OfType<Match>().OrderByDescending(m => m.Index))   //Process from the end of the string
		{
			switch (m.Groups[1].Value)
			{
				case "C":
					cFlags.Add(m.Groups[2].Value);
					break;
				case "CXX":
					cxxFlags.Add(m.Groups[2].Value);
					break;
				case "ASM":
					asmFlags.Add(m.Groups[2].Value);
					break;
				// An unknown language skips the removal, so its expression stays in the text that
				// ends up in COMMONFLAGS.
				default:
					continue;
			}
			cflags = cflags.Substring(0, m.Index) + cflags.Substring(m.Index + m.Length);
		}

		// Example: "$<$<COMPILE_LANGUAGE:C>:-O2> -Wall" yields CFLAGS "-O2", and " -Wall" remains
		// for COMMONFLAGS.
		var fileRefs = dict.GetOrDefault("_core_sources");
		var keilExt = (KeilExtension)null;
		if (dict.TryGetValue("_keil_cputype", out var cpu))
			keilExt = new KeilExtension { CPUType = cpu?.FirstOrDefault(), EntryPoint = dict.GetOrDefault("_keil_entry_point")?.FirstOrDefault(), FirstSymbol = dict.GetOrDefault("_keil_first_symbol")?.FirstOrDefault() };

		// Variables that are absent leave their fields null, except the flag strings, which
		// Unpollute turns into empty strings.
		var altMCU = new MCU
		{
			AdditionalSourceFiles = RemapPolluted(fileRefs?.ArrayWhere(f => !ProjectBase.IsHeaderFile(f))),
			AdditionalHeaderFiles = RemapPolluted(fileRefs?.ArrayWhere(f => ProjectBase.IsHeaderFile(f))),
			ID = dict.GetOrDefault("_core_ID")?.FirstOrDefault(),
			AdditionalSystemVars = dict.GetOrDefault("_core_internal_vars")?.Select(SysVarEntry.FromAEqualsBForm)?.ToArray(),
			MCUDefinitionFile = dict.GetOrDefault("_core_hwregister_list_file")?.FirstOrDefault(),
			CompilationFlags = new ToolFlags
			{
				IncludeDirectories = RemapPolluted(dict.GetOrDefault("_core_includes")),
				PreprocessorMacros = RemapPolluted(dict.GetOrDefault("_core_defines")),
				LinkerScript = NonPortable(dict.GetOrDefault("_core_linker_script")?.FirstOrDefault()),
				COMMONFLAGS = LoadedBSP.Combine(cflags, commonFlags, " "),
				CFLAGS = Unpollute(cFlags),
				CXXFLAGS = Unpollute(cxxFlags),
				ASFLAGS = Unpollute(asmFlags),
				LDFLAGS = Unpollute(dict.GetOrDefault("_core_ldflags"))
			},
			KeilExtension = keilExt
		};
		// Memory fields keep their existing values when the variable is missing or cannot be
		// parsed.
		TryParseNumber(ref altMCU.FLASHBase, dict, "_keil_flash_base");
		TryParseNumber(ref altMCU.FLASHSize, dict, "_keil_flash_size");
		TryParseNumber(ref altMCU.RAMBase, dict, "_keil_ram_base");
		TryParseNumber(ref altMCU.RAMSize, dict, "_keil_ram_size");
		return altMCU;
	}

	/// <summary>
	/// Only a variable with exactly one value that SizeFormatter can parse is used. The ulong is
	/// converted to the field type with Convert.ChangeType, which throws OverflowException if the
	/// value does not fit.
	/// </summary>
	private static void TryParseNumber<T>(ref T field, Dictionary<string, string[]> dict, string key)
	{
		if (dict.TryGetValue(key, out var values) && values != null && values.Length == 1 && SizeFormatter.TryParse(values[0], out ulong value))
			field = (T)Convert.ChangeType(value, typeof(T));
	}

	/// <summary>
	/// Quotes each flag as needed and joins them with spaces; null gives an empty string, not null.
	/// </summary>
	private static string Unpollute(IEnumerable<string> flags)
	{
		if (flags == null)
			return "";
		return string.Join(" ", flags.Select(s => SizeFormatter.QuoteArgument(s)).ToArray());
	}

	/// <summary>
	/// Splits a command line into arguments and unquotes each one, roughly reversing Unpollute;
	/// null or empty input gives null.
	/// </summary>
	private static string[] FlagsToArray(string flags)
	{
		if (string.IsNullOrEmpty(flags))
			return null;
		return SizeFormatter.SplitCommandLine(flags).ArraySelect(v => SizeFormatter.Unquote(v));
	}

	/// <summary>
	/// Turns the CMake ${BSP_ROOT} reference into the $$SYS:BSP_ROOT$$ form; other text is left as
	/// it is.
	/// </summary>
	private static string NonPortable(string path)
	{
		if (path == null)
			return null;
		return path.Replace("${BSP_ROOT}", "$$SYS:BSP_ROOT$$");
	}

	/// <summary>
	/// Applies NonPortable to each path and passes null through.
	/// </summary>
	private static string[] RemapPolluted(string[] paths)
	{
		if (paths == null)
			return null;
		return paths.ArraySelect(NonPortable);
	}

	/// <summary>
	/// Writes each dictionary entry as set(key values...) in the parsed file, inside one Begin
	/// scope. An existing set() for the key is rewritten in place, even to an empty value. A new
	/// statement is only added when there are values, and null values are dropped. Each value has
	/// placeholders converted and backslashes turned into slashes.
	/// </summary>
	public static void WriteSetStatements(ParseContext2 CMSM, Dictionary<string, string[]> dict)
	{
		using (CMSM.Begin())
		{
			foreach (var kv in dict)
			{
				if (kv.Key == null)
					continue;

				// Only the first matching set() is updated; later ones for the same key stay as
				// they are.
				var stmt = CMSM.Statements.FirstOrDefault(s => s.IsSetStatementFor(kv.Key));
				if (stmt == null)
				{
					// A missing variable with no values is not added, so empty optional settings
					// do not clutter the file.
					if (kv.Value.IsNullOrEmpty())
						continue;
					stmt = CMSM.InsertStatement(ExecutionMode.Sequential, null, new QueryDefinition { correspondingCommand = "set" }, out int newIndex);
				}
				stmt.Arguments.Assign(new string[] { kv.Key }.Concat(kv.Value.EnsureNotNull()).WhereNotNull().Select(s => new CMakeNode.TokenNode(ConditionTranslator.ConvertPlaceholders(s).Replace('\\', '/'), true)).ToArray());
				stmt.Commit(dict);
			}
		}
	}

	/// <summary>
	/// Returns one entry per add_bsp_based_executable statement whose NAME has a loadable
	/// .importedproj next to the file. Returns null, not an empty array, when the file has no such
	/// statement.
	/// </summary>
	public static ImportedProjectEntry[] ReadImportedProjects(string cmakeFile)
	{
		var serializer = new StandaloneCMakeFiles();
		var valueDef = BspTargetRule.LoadStatements(new HashSet<string>(), false)?.GetFactory(AddBspExecutableCommand) as SourceGroupRuleSet ?? throw new Exception("Missing property descriptor for '" + AddBspExecutableCommand + "'");
		ParseContext2 model = serializer.OpenFile(cmakeFile);
		// Unlike TryLoadStatement, the command name is compared case-insensitively here.
		var statements = model.Statements.Where(s => StringComparer.InvariantCultureIgnoreCase.Compare(AddBspExecutableCommand, s.Name) == 0).Select(s => new ArgumentBinder(s, valueDef.definition, 0, default(OptionalFlag))).ToArray();
		if (statements.Length == 0)
			return null;

		// Entries without a profile are dropped, including statements with no NAME.
		return statements.Select(s => s.FindGroup("NAME")?.Items?.FirstOrDefault()?.Title).Select(name => LoadImportedProject(cmakeFile, name)).Where(e => e.Profile != null).ToArray();
	}

	/// <summary>
	/// Loads "&lt;name&gt;.importedproj" from the CMake file's directory. A null name, a missing
	/// file or any exception gives the default entry, whose Profile is null.
	/// </summary>
	private static ImportedProjectEntry LoadImportedProject(string cmakeFile, string name)
	{
		if (name != null)
		{
			try
			{
				var projectPath = GetImportedProjectPath(cmakeFile, name);
				if (File.Exists(projectPath))
				{
					return new ImportedProjectEntry
					{
						Name = name,
						ProjectDirectory = cmakeFile,
						Profile = XmlTools.LoadObject<ImportedProjectProfile>(projectPath, new Type[0])
					};
				}
			}
			catch
			{
			}
		}
		return default(ImportedProjectEntry);
	}

	/// <summary>
	/// Build options that WriteBspTargetFile puts into the BSP and target statements;
	/// space-separated flag strings are split on single spaces there.
	/// </summary>
	public class TargetBuildOptions
	{
		public string CStandard;
		public string CxxStandard;
		public string[] IncludeDirectories;
		public string[] Defines;
		public string LinkerScript;
		public bool OutputBinary;
		public bool OutputHex;
		public bool GenerateMapFile;
		public bool VerboseOutput;
		public string CFlags;
		public string LinkFlags;
		public string ExtraLinkFlags;
		public Dictionary<string, string> MacroVariables;
		public bool BuildAsLibrary;
		public string SourceProjectPath;
	}

	/// <summary>
	/// Merges build settings from an imported project into CMake target properties, keeping values
	/// the user added to the lists.
	/// </summary>
	public static class BuildSettingsWriter
	{
		/// <summary>
		/// When oldValues is null, the list is set to the new values only if there are any.
		/// Otherwise the values removed and added between the old and new sets are applied to the
		/// list as currently stored, so entries edited in the file survive. Both sides go through
		/// the same transform first, and optionally through placeholder conversion.
		/// </summary>
		private static void MergeList(ConfigReader properties, string key, IEnumerable<string> oldValues, IEnumerable<string> newValues, Func<string, string> transform = null, bool normalize = false)
		{
			if (transform == null)
				transform = s => s;
			if (normalize)
				transform = new NormalizingTransform(transform).Normalize;

			string[] mappedNew = newValues != null ? newValues.ArraySelect(transform) : null;
			if (oldValues == null)
			{
				if (!mappedNew.IsNullOrEmpty())
				{
					ArgumentModel.IListValues list = properties.GetProperty(key, true);
					ConfigValueParser.SetList(list, mappedNew);
				}
			}
			else
			{
				ArgumentModel.IListValues list = properties.GetProperty(key, true);
				string[] mappedOld = oldValues.ArraySelect(transform);
				// Example: old [A,B], new [B,C], current [A,B,X] gives removed [A], added [C], and
				// the stored list becomes [B,X,C].
				string[] removed = mappedOld.Except(mappedNew).ToArray();
				string[] added = mappedNew.Except(mappedOld).ToArray();
				if (removed.Length != 0 || added.Length != 0)
				{
					string[] current = ConfigValueParser.GetList(list) ?? new string[0];
					current = current.Except(removed).Concat(added).ToArray();
					ConfigValueParser.SetList(list, current);
				}
			}
		}

		/// <summary>
		/// Turns both settings into ToolFlags and merges include directories and defines. Common
		/// and linker flags are not merged: a non-empty new value replaces self.cflags or
		/// self.ldflags. newSettings must not be null, because its LinkerScript is read directly.
		/// </summary>
		public static void WriteBuildSettings(ConfigReader properties, ImportedExternalProject.InvariantProjectBuildSettings oldSettings, ImportedExternalProject.InvariantProjectBuildSettings newSettings, Dictionary<string, string> variables, string baseDirectory, PathMapping mapping)
		{
			ToolFlags oldFlags = oldSettings != null ? ImportedProjectHelper.CreateToolFlags(oldSettings, variables, baseDirectory, false) : null;
			ToolFlags newFlags = newSettings != null ? ImportedProjectHelper.CreateToolFlags(newSettings, variables, baseDirectory, false) : null;

			// Include paths are mapped and then normalized on both sides, so the same directory
			// written differently does not show up as removed and added.
			MergeList(properties, "cc.includedirs", oldFlags?.IncludeDirectories, newFlags?.IncludeDirectories, s => mapping != null ? mapping.ResolvePath(s, false) : s, true);
			MergeList(properties, "cc.defines", oldFlags?.PreprocessorMacros, newFlags?.PreprocessorMacros, null, false);

			// Only the new settings supply these strings; the old ones are not used to remove
			// flags.
			string commonFlags = newFlags?.COMMONFLAGS;
			string ldFlags = newFlags?.GetEffectiveLDFLAGS((ToolFlags.LDFlagComponent)(-2));
			if (!commonFlags.IsNullOrEmpty())
				ConfigValueParser.SetString(properties.GetProperty("self.cflags", true), commonFlags);
			if (!ldFlags.IsNullOrEmpty())
				ConfigValueParser.SetString(properties.GetProperty("self.ldflags", true), ldFlags);
			// The linker script is mapped through the path mapping when one is given, otherwise
			// only its placeholders are converted.
			if (!string.IsNullOrEmpty(newSettings.LinkerScript))
				ConfigValueParser.SetString(properties.GetProperty("ld.script", true), mapping != null ? mapping.ResolvePath(newSettings.LinkerScript, false) : ConditionTranslator.ConvertPlaceholders(newSettings.LinkerScript));
		}

		/// <summary>
		/// Wraps a transform so its result also goes through placeholder conversion; its Normalize
		/// method is used as a Func in MergeList.
		/// </summary>
		private class NormalizingTransform
		{
			private Func<string, string> transform;

			public NormalizingTransform(Func<string, string> transform)
			{
				this.transform = transform;
			}

			public string Normalize(string value)
			{
				if (transform != null)
					value = transform(value);
				return ConditionTranslator.ConvertPlaceholders(value);
			}
		}
	}

	/// <summary>
	/// Target definition names for the rule lookups; "bsp", "bsp_exe" and "bsp_lib" match the names
	/// passed to CreateTargetProperties.
	/// </summary>
	public static class TargetKinds
	{
		public const string BspTargetKind = "bsp";
		public const string StandaloneBspKind = "standalone_bsp";
		public const string BspFrameworkKind = "bsp_framework";
		public const string StandaloneFrameworkKind = "standalone_framework";
		public const string BspExeKind = "bsp_exe";
		public const string BspLibKind = "bsp_lib";
		public const string TestFrameworkKind = "testfw";
		public const string AuxiliaryExeOutputKind = "auxiliary_exe_output";
		public const string ResourceHeaderKind = "resource_header";
		public const string ResourceObjectKind = "resource_object";
		public const string EmbeddedTargetKind = "embedded_target";
	}

	/// <summary>
	/// Result of LoadImportedProject; the default value, with a null Profile, means no project was
	/// loaded and is filtered out by ReadImportedProjects.
	/// </summary>
	public struct ImportedProjectEntry
	{
		public string Name;
		public string ProjectDirectory;
		public ImportedProjectProfile Profile;
	}

	/// <summary>
	/// Names of the set() variables that WriteMcuProperties writes and ReadMcuDefinition reads,
	/// matching the literals those methods use.
	/// </summary>
	public static class CoreVariableNames
	{
		public const string CoreSourcesVariable = "_core_sources";
		public const string CoreLinkerScriptVariable = "_core_linker_script";
		public const string CoreIncludesVariable = "_core_includes";
		public const string CoreDefinesVariable = "_core_defines";
		public const string CoreCflagsVariable = "_core_cflags";
		public const string CoreCommonFlagsVariable = "_core_commonflags";
		public const string CoreLdflagsVariable = "_core_ldflags";
		public const string CoreInternalVarsVariable = "_core_internal_vars";
		public const string CoreHwRegisterListVariable = "_core_hwregister_list_file";
		public const string CoreIdVariable = "_core_ID";

		/// <summary>
		/// Keil variables written only for MCUs with a Keil extension; ReadMcuDefinition reads back
		/// the CPU type, entry point, first symbol and memory layout, but not the armcc or armclang
		/// flags.
		/// </summary>
		public static class KeilVariableNames
		{
			public const string KeilCpuTypeVariable = "_keil_cputype";
			public const string KeilEntryPointVariable = "_keil_entry_point";
			public const string KeilFirstSymbolVariable = "_keil_first_symbol";
			public const string KeilArmccFlagsVariable = "_keil_armcc_flags";
			public const string KeilArmclangFlagsVariable = "_keil_armclang_flags";
			public const string KeilFlashBaseVariable = "_keil_flash_base";
			public const string KeilFlashSizeVariable = "_keil_flash_size";
			public const string KeilRamBaseVariable = "_keil_ram_base";
			public const string KeilRamSizeVariable = "_keil_ram_size";
		}
	}
}
