using System.Collections.Generic;
using System.Linq;

namespace BSPEngine
{
	/// <summary>
	/// Replaces $$NAME$$ references in the strings of definition files (BSPs, samples, test
	/// frameworks, debug methods) with values from up to two variable sets. A name found in both
	/// takes the value of the second set; a reference to an unknown name stays as it is.
	/// </summary>
	public static class VariableHelper
	{
		public static string ExpandVariables(string text, Dictionary<string, string> variables, Dictionary<string, string> overrides = null)
		{
			if (text == null)
				return null;
			return LoadedBSP.ConfiguredMCU.Expand(text, Merge(variables, overrides));
		}

		/// <summary>
		/// Expands each item; a null list gives null.
		/// </summary>
		public static string[] ExpandVariables(string[] items, Dictionary<string, string> variables, Dictionary<string, string> overrides = null)
		{
			if (items == null)
				return null;
			var merged = Merge(variables, overrides);
			return items.Select(s => s == null ? null : LoadedBSP.ConfiguredMCU.Expand(s, merged)).ToArray();
		}

		static Dictionary<string, string> Merge(Dictionary<string, string> variables, Dictionary<string, string> overrides)
		{
			if (overrides == null || overrides.Count == 0)
				return variables ?? new Dictionary<string, string>();
			var merged = variables == null ? new Dictionary<string, string>() : new Dictionary<string, string>(variables);
			foreach (var kv in overrides)
				merged[kv.Key] = kv.Value;
			return merged;
		}
	}
}
