/*
 * Evaluates conditions read from definition files through XmlSerializer, which needs the
 * XmlInclude list to recognise each subclass. Conditions form a tree: And, Or and Not combine
 * other conditions, Equals and MatchesRegex compare text after $$NAME$$ expansion, and
 * ReferencesFramework checks a framework ID. Every node passes the same two dictionaries and the
 * optional framework map down to its children.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace BSPEngine
{
	/// <summary>
	/// A condition in a definition file (when a file or flag applies). Expressions may use $$NAME$$
	/// variables: the system variables, then the project's chosen settings, which win.
	/// </summary>
	[XmlInclude(typeof(And))]
	[XmlInclude(typeof(Or))]
	[XmlInclude(typeof(Not))]
	[XmlInclude(typeof(Equals))]
	[XmlInclude(typeof(MatchesRegex))]
	[XmlInclude(typeof(ReferencesFramework))]
	public abstract class Condition
	{
		/// <summary>
		/// When frameworks is left as null, every ReferencesFramework condition is false.
		/// </summary>
		public abstract bool IsTrue(Dictionary<string, string> systemDictionary, Dictionary<string, string> configuration, Dictionary<string, EmbeddedFramework> frameworks = null);

		/// <summary>
		/// Tests the condition against one set of variables.
		/// </summary>
		public bool IsTrue(Dictionary<string, string> variables) => IsTrue(variables, null);

		protected static string Expand(string text, Dictionary<string, string> systemDictionary, Dictionary<string, string> configuration)
		{
			// Copies system values first and configuration values second. A null dictionary adds
			// nothing, and a fresh dictionary is built on every call.
			var vars = new Dictionary<string, string>();
			foreach (var d in new[] { systemDictionary, configuration })
				foreach (var kv in d ?? new Dictionary<string, string>())
					vars[kv.Key] = kv.Value;
			return LoadedBSP.ConfiguredMCU.Expand(text, vars);
		}

		public class And : Condition
		{
			public Condition[] Arguments;

			/// <summary>
			/// A null or empty argument list is true, as All returns for no items.
			/// </summary>
			public override bool IsTrue(Dictionary<string, string> systemDictionary, Dictionary<string, string> configuration, Dictionary<string, EmbeddedFramework> frameworks = null)
				=> (Arguments ?? new Condition[0]).All(a => a.IsTrue(systemDictionary, configuration, frameworks));
		}

		public class Or : Condition
		{
			public Condition[] Arguments;

			/// <summary>
			/// A null or empty argument list is false, as Any returns for no items.
			/// </summary>
			public override bool IsTrue(Dictionary<string, string> systemDictionary, Dictionary<string, string> configuration, Dictionary<string, EmbeddedFramework> frameworks = null)
				=> (Arguments ?? new Condition[0]).Any(a => a.IsTrue(systemDictionary, configuration, frameworks));
		}

		public class Not : Condition
		{
			public Condition Argument;

			/// <summary>
			/// Argument must be set, because a null one throws when evaluated.
			/// </summary>
			public override bool IsTrue(Dictionary<string, string> systemDictionary, Dictionary<string, string> configuration, Dictionary<string, EmbeddedFramework> frameworks = null)
				=> !Argument.IsTrue(systemDictionary, configuration, frameworks);
		}

		public new class Equals : Condition
		{
			public string Expression;
			public string ExpectedValue;
			public bool IgnoreCase;

			/// <summary>
			/// Both sides are expanded, so a variable can be compared with a literal or with
			/// another variable. Two null results compare as equal.
			/// </summary>
			public override bool IsTrue(Dictionary<string, string> systemDictionary, Dictionary<string, string> configuration, Dictionary<string, EmbeddedFramework> frameworks = null)
				=> string.Compare(Expand(Expression, systemDictionary, configuration), Expand(ExpectedValue, systemDictionary, configuration), IgnoreCase) == 0;
		}

		/// <summary>
		/// True when the regex is found in the expanded expression (as CMake's MATCHES does).
		/// </summary>
		public class MatchesRegex : Condition
		{
			public string Expression;
			public string Regex;
			public bool IgnoreCase;

			/// <summary>
			/// Only the expression is expanded, not the pattern. A null expansion is matched as an
			/// empty string, and the pattern can match anywhere unless it is anchored.
			/// </summary>
			public override bool IsTrue(Dictionary<string, string> systemDictionary, Dictionary<string, string> configuration, Dictionary<string, EmbeddedFramework> frameworks = null)
				=> System.Text.RegularExpressions.Regex.IsMatch(Expand(Expression, systemDictionary, configuration) ?? "", Regex, IgnoreCase ? RegexOptions.IgnoreCase : RegexOptions.None);
		}

		/// <summary>
		/// True when the project uses the framework of this ID.
		/// </summary>
		public class ReferencesFramework : Condition
		{
			public string FrameworkID;

			/// <summary>
			/// Looks the ID up among the keys of the given map. With no map or no ID, the result is
			/// false.
			/// </summary>
			public override bool IsTrue(Dictionary<string, string> systemDictionary, Dictionary<string, string> configuration, Dictionary<string, EmbeddedFramework> frameworks = null)
				=> frameworks != null && FrameworkID != null && frameworks.ContainsKey(FrameworkID);
		}
	}
}
