using System.Collections.Generic;
using System.Linq;
using VisualGDB.TestEngine;

/// <summary>
/// What the embedded project wizard has worked out before it creates the project: the build
/// variables of the chosen device, the include directories and preprocessor macros the chosen
/// frameworks and test platform add, and the test platform itself.
/// </summary>
public class WizardCompletionStatus
{
	/// <summary>
	/// An include directory as the framework gives it (RelativePath, with $$VARIABLE$$
	/// references kept, for the project file) and with the references expanded (FullPath).
	/// </summary>
	public struct IncludeDirectory
	{
		public string RelativePath;
		public string FullPath;

		public override string ToString() => FullPath;
	}

	public Dictionary<string, string> NamedBuildVariables = new Dictionary<string, string>();
	public readonly List<BSPEngine.PreprocessorMacro> Macros = new List<BSPEngine.PreprocessorMacro>();
	public readonly List<IncludeDirectory> AdditionalIncludeDirs = new List<IncludeDirectory>();
	public TestFrameworkDefinition.TestPlatform TestPlatform;

	/// <summary>
	/// Adds the include directories and macros of a framework (or of a condition or test
	/// platform), with $$NAME$$ references to build variables and framework properties expanded.
	/// Directories and macros already added are not added again.
	/// </summary>
	public void ApplyToolFlagsAndProperties(string[] includeDirectories, string[] macros, Dictionary<string, string> variables, Dictionary<string, string> properties)
	{
		foreach (var dir in includeDirectories ?? new string[0])
		{
			if (string.IsNullOrEmpty(dir))
				continue;
			var expanded = Expand(dir, variables, properties);
			if (AdditionalIncludeDirs.Any(d => d.FullPath == expanded))
				continue;
			AdditionalIncludeDirs.Add(new IncludeDirectory { RelativePath = dir, FullPath = expanded });
		}

		foreach (var macro in macros ?? new string[0])
		{
			if (string.IsNullOrEmpty(macro))
				continue;
			var expanded = BSPEngine.PreprocessorMacro.FromAEqualsBForm(Expand(macro, variables, properties), false);
			if (!Macros.Any(m => m.Key == expanded.Key && m.Value == expanded.Value))
				Macros.Add(expanded);
		}
	}

	static string Expand(string text, Dictionary<string, string> variables, Dictionary<string, string> properties)
	{
		foreach (var dict in new[] { variables, properties })
		{
			if (dict == null)
				continue;
			foreach (var pair in dict)
			{
				if (pair.Key != null && text.IndexOf("$$", System.StringComparison.Ordinal) >= 0)
					text = text.Replace("$$" + pair.Key + "$$", pair.Value ?? "");
			}
		}
		return text;
	}
}
