using System.Collections.Generic;
using System.IO;
using System.Linq;
using BSPEngine;
using MeldeTia.Tools;
using VisualGDB.Backend.Embedded.CMake;
using VisualGDB.TestEngine;

/// <summary>
/// Generates framework.cmake in the folder of a framework package (EFP.xml) or of a test
/// framework (TestFramework.xml). FindFrameworks.cmake includes these files from
/// visualgdb_instantiate_external_frameworks and visualgdb_instantiate_test_framework, so each one
/// creates the libraries of the frameworks that the project references.
/// </summary>
class FrameworkRegistry : CMakeWriterBase
{
	public const string FrameworkFileName = "framework.cmake";

	/// <summary>
	/// Writes framework.cmake for the package in directory: each framework of the package whose ID
	/// is defined by the project loads its properties and becomes a library. Unless
	/// forceInvalidation is set, a file whose .ver stamp matches the current header is kept.
	/// </summary>
	public static void RegisterPackage(EmbeddedFrameworkPackage package, string directory, bool forceInvalidation)
	{
		if (!forceInvalidation && IsUpToDate(directory))
			return;
		var writer = new FrameworkRegistry();
		writer.EmitFrameworks(EmbeddedFrameworkType.EFP, package.Frameworks, ConditionsByPath(package.FileConditions), FrameworkEmitMode.LoadAndEmit);
		writer.Save(directory);
	}

	/// <summary>
	/// Writes framework.cmake for the test framework in directory: its common and embedded build
	/// settings (merged in that order) become one library named after the framework.
	/// </summary>
	public static void RegisterTestFramework(TestFrameworkDefinition framework, string directory, bool forceInvalidation)
	{
		if (!forceInvalidation && IsUpToDate(directory))
			return;
		var settings = new TestFrameworkDefinition.TestPlatformBuild();
		settings.MergeWith(framework.Common);
		settings.MergeWith(framework.Embedded);

		var writer = new FrameworkRegistry();
		var conditions = ConditionsByPath(framework.FileConditions);
		writer.EmitConfigurableProperties(settings.ConfigurableProperties);
		writer.EmitSourceList(conditions, VariableNames.SourcesVar, false, VariableScope.None, settings.AdditionalSourceFiles, settings.AdditionalHeaderFiles);
		writer.EmitSetCommand(VariableNames.IncludesVar, ValueMerge.Replace2, settings.AdditionalIncludeDirs?.Select(ConditionTranslator.ConvertPlaceholders), VariableScope.None);
		writer.EmitSetCommand(VariableNames.DefinesVar, ValueMerge.Replace2, settings.AdditionalPreprocessorMacros?.Select(ConditionTranslator.ConvertPlaceholders), VariableScope.None);
		writer.EmitSetCommand(VariableNames.PrebuiltLibrariesVar, ValueMerge.Replace2, settings.AdditionalLibraries?.Select(ConditionTranslator.ConvertPlaceholders), VariableScope.None);
		string shortName = PathUtils.EnsureVariableSafe(framework.ID.Replace(':', '.').Replace(' ', '_'), PathUtils.NameKind.CMakeIdentifier);
		writer.AddLine("create_bsp_framework_library_from_vars", string.Format("TESTFW \"{0}\" TESTFW_{1} \"{2}\" \"{3}\"", framework.ID, shortName, framework.Name, TestFrameworkDefinition.ProjectFolderName));
		writer.EmitInheritVariable("_created_library");
		writer.Save(directory);
	}

	static Dictionary<string, Condition> ConditionsByPath(FileCondition[] fileConditions)
	{
		// A later entry for the same path replaces the earlier one, as in bsp.cmake.
		var result = new Dictionary<string, Condition>(System.StringComparer.InvariantCultureIgnoreCase);
		foreach (var fc in fileConditions ?? new FileCondition[0])
			result[fc.FilePath] = fc.ConditionToInclude;
		return result;
	}

	static bool IsUpToDate(string directory)
	{
		string path = Path.Combine(directory, FrameworkFileName);
		return File.Exists(path) && File.Exists(path + ".ver") && File.ReadAllText(path + ".ver") == GeneratedHeader;
	}

	/// <summary>The .ver stamp is written last, so an interrupted write counts as out of date.</summary>
	void Save(string directory)
	{
		string path = Path.Combine(directory, FrameworkFileName);
		WriteToFile(path);
		File.WriteAllText(path + ".ver", GeneratedHeader);
	}
}
