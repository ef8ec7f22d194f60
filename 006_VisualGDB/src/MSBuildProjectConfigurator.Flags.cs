using System.Collections.Generic;
using System.Linq;
using BSPEngine;
using GalleRio;
using ZalmeZa.Commands;

/// <summary>
/// Writing flags into the compiler and linker properties of a new MSBuild configuration: extra
/// flags of the project template (and Python), and a unit test framework.
/// </summary>
public static partial class MSBuildProjectConfigurator
{
	/// <summary>What happens to the values a list property of the configuration already has.</summary>
	public enum FlagsMode
	{
		/// <summary>The new values take the place of the old ones.</summary>
		Replace,
		/// <summary>The new values go after the old ones; values already there are not repeated.</summary>
		Append,
	}

	const string CompilerRule = "CL", LinkerRule = "Link";

	static void SetList(IVCConfiguration configuration, string rule, string property, IEnumerable<string> values, FlagsMode mode)
	{
		var added = values?.Where(v => !string.IsNullOrEmpty(v)).ToArray();
		if (added == null || added.Length == 0)
			return;
		IEnumerable<string> result = added;
		if (mode == FlagsMode.Append)
		{
			var old = (configuration.GetCustomPropertyValue(rule, property, false) ?? "").Split(';').Where(v => v != "");
			result = old.Concat(added.Where(v => !old.Contains(v)));
		}
		configuration.SetCustomPropertyValue(rule, property, string.Join(";", result.ToArray()));
	}

	static void SetText(IVCConfiguration configuration, string rule, string property, string value, FlagsMode mode)
	{
		if (string.IsNullOrEmpty(value))
			return;
		if (mode == FlagsMode.Append)
		{
			string old = configuration.GetCustomPropertyValue(rule, property, false);
			if (!string.IsNullOrEmpty(old))
				value = old + " " + value;
		}
		configuration.SetCustomPropertyValue(rule, property, value);
	}

	/// <summary>
	/// Writes the flags into the configuration: include directories and macros to the compiler,
	/// library directories and libraries to the linker, and the free-form flags to the
	/// additional options of each. Null flags change nothing.
	/// </summary>
	public static void ApplyExtraFlags(IVCConfiguration configuration, ToolFlags flags, FlagsMode mode)
	{
		if (configuration == null || flags == null)
			return;
		SetList(configuration, CompilerRule, "AdditionalIncludeDirectories", flags.IncludeDirectories, mode);
		SetList(configuration, CompilerRule, "PreprocessorDefinitions", flags.PreprocessorMacros, mode);
		SetText(configuration, CompilerRule, "AdditionalOptions", string.Join(" ", new[] { flags.COMMONFLAGS, flags.CFLAGS }.Where(f => !string.IsNullOrEmpty(f)).ToArray()), mode);
		SetText(configuration, CompilerRule, "AdditionalCPPOptions", flags.CXXFLAGS, mode);
		SetList(configuration, LinkerRule, "AdditionalLibraryDirectories", flags.AdditionalLibraryDirectories, mode);
		SetList(configuration, LinkerRule, "AdditionalLibraryNames", flags.AdditionalLibraries, mode);
		SetList(configuration, LinkerRule, "AdditionalLinkerInputs", flags.AdditionalLinkerInputs, mode);
		SetText(configuration, LinkerRule, "AdditionalOptions", flags.LDFLAGS, mode);
	}

	/// <summary>
	/// Binds the configuration to a unit test framework: the framework's ID and folder go to the
	/// given rule (under $(TESTFW_BASE), which the toolchain profile maps for the build host),
	/// and its include directories and macros are added to the compiler's. The project path names
	/// the project in the error raised for a framework without a definition.
	/// </summary>
	public static void ApplyTestFramework(TestFrameworkInfo framework, string projectPath, IVCConfiguration configuration, RemoteHostSettings host, string ruleName)
	{
		string id = framework?.Definition?.ID ?? throw new System.Exception("The test framework of " + projectPath + " has no definition");
		var pathVariables = HostHelpers.GetTestPathVariables(HostHelpers.TestPathStyle.MsbuildStyle);
		configuration.SetCustomPropertyValue(ruleName, "TestFrameworkID", id);
		configuration.SetCustomPropertyValue(ruleName, "TestFrameworkDirectory", "$(TESTFW_BASE)/" + id);
		if (RemoteHostSettings.IsValid(host))
			configuration.SetCustomPropertyValue(ruleName, "TestFrameworkHost", HostFormatter.GetIdentity(host).Id);
		SetList(configuration, CompilerRule, "AdditionalIncludeDirectories", framework.GetExpandedIncludeDirs(pathVariables), FlagsMode.Append);
		SetList(configuration, CompilerRule, "PreprocessorDefinitions", framework.GetExpandedPreprocessorMacros(pathVariables)?.Select(m => m.ToString()), FlagsMode.Append);
	}
}
