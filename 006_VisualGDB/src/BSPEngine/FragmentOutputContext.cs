using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace BSPEngine
{
	/// <summary>
	/// Collects the lines of one generated configuration file or fragment. Lines have their
	/// $$NAME$$ references replaced from the extra variables of the line, then the framework
	/// configuration (OverrideDictionary), then the system variables.
	/// </summary>
	public class FragmentOutputContext
	{
		public readonly Dictionary<string, string> SystemDictionary;
		public readonly Dictionary<string, string> OverrideDictionary;
		/// <summary>
		/// The fragments generated so far, by ID; files and later fragments merge and count them.
		/// </summary>
		public readonly Dictionary<string, FragmentOutputContext> GeneratedConfigurationFragments;
		public string ThisFragmentID;
		/// <summary>
		/// Replaces references to variables defined nowhere; null leaves such references as they are.
		/// </summary>
		public string UndefinedVariableValue;

		public readonly List<string> Lines = new List<string>();
		public int OutputLineCount => Lines.Count;

		static readonly Regex VariableReference = new Regex(@"\$\$([^$]+)\$\$");

		public FragmentOutputContext(Dictionary<string, string> systemDictionary, Dictionary<string, string> overrideDictionary, Dictionary<string, FragmentOutputContext> generatedFragments)
		{
			SystemDictionary = systemDictionary;
			OverrideDictionary = overrideDictionary;
			GeneratedConfigurationFragments = generatedFragments;
		}

		public void AppendLine(string line, Dictionary<string, string> extraVariables = null)
		{
			Lines.Add(VariableReference.Replace(line ?? "", m =>
			{
				string name = m.Groups[1].Value, value = null;
				if (extraVariables?.TryGetValue(name, out value) == true || OverrideDictionary?.TryGetValue(name, out value) == true || SystemDictionary?.TryGetValue(name, out value) == true)
					return value;
				return UndefinedVariableValue ?? m.Value;
			}));
		}

		public void AppendFragment(FragmentOutputContext fragment) => Lines.AddRange(fragment.Lines);
	}
}
