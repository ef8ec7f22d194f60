/*
 * Turns a BSP condition tree into text for a CMake if() expression. Translate walks the tree
 * recursively with one TempVariableWriter; case-insensitive comparisons declare string(TOUPPER
 * ...) temporaries in that writer and refer to them as ${_tmpN}. The resulting TranslatedCondition
 * carries the expression and those preparatory lines, which must be emitted before the expression
 * that uses them. ConvertPlaceholders maps $$...$$ placeholders to CMake variables.
 */
using System.Linq;
using BSPEngine;

internal static class ConditionTranslator
{
	public struct TranslatedCondition
	{
		public readonly string Text;
		readonly string _lines;
		internal TranslatedCondition(string text, TempVariableWriter ctx)
		{
			this.Text = text;
			this._lines = ctx.Build();
		}
		/// <summary>
		/// Null when no temporaries were declared; otherwise one string() command per element,
		/// split on CR and LF with blank entries dropped.
		/// </summary>
		public string[] Lines => _lines?.Split(new[] { '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries);
		public override string ToString() => Text;
	}

	internal class TempVariableWriter
	{
		int _counter;

		internal string Build()
		{
			if (_output.Length == 0)
				return null;
			return _output.ToString();
		}

		public string DeclareTemp(string expression, string extraArguments = null)
		{
			// Names start at _tmp1 and rise per writer, so they never repeat within one
			// translation; DeclareTemp("TOUPPER \"a\"") appends string(TOUPPER "a" _tmp1).
			var name = string.Format("_tmp{0}", ++_counter);
			string suffix = "";
			if (!string.IsNullOrEmpty(extraArguments))
				suffix = suffix + " " + extraArguments;
			_output.Append("string(" + expression + " " + name + suffix + ")\r\n");
			return name;
		}

		System.Text.StringBuilder _output = new System.Text.StringBuilder();
	}

	private static string RecomposeSingleConditionArgument(Condition arg, TempVariableWriter context)
	{
		// Each operand is parenthesized so nested AND, OR and NOT keep their grouping in the flat
		// CMake text.
		return "(" + RecomposeSingleCondition(arg, context) + ")";
	}

	private static string RecomposeSingleCondition(Condition arg, TempVariableWriter context)
	{
		// A missing condition always holds.
		if (arg == null)
			return "TRUE";
		switch (arg)
		{
			case Condition.And and:
				return string.Join(" AND ", and.Arguments.Select(x => RecomposeSingleConditionArgument(x, context)).ToArray());
			case Condition.Or or:
				return string.Join(" OR ", or.Arguments.Select(x => RecomposeSingleConditionArgument(x, context)).ToArray());
			case Condition.Not not:
				return "NOT " + RecomposeSingleConditionArgument(not.Argument, context);
			case Condition.MatchesRegex match:
				var str1 = ConvertPlaceholders(match.Expression);
				var str2 = match.Regex;
				if (match.IgnoreCase)
				{
					str1 = "${" + context.DeclareTemp("TOUPPER \"" + str1 + "\"") + "}";
					str2 = "${" + context.DeclareTemp("TOUPPER \"" + str2 + "\"") + "}";
				}

				return "\"" + str1 + "\" MATCHES \"" + str2 + "\"";
			case Condition.Equals equals:
				if (equals.IgnoreCase)
				{
					var s1 = context.DeclareTemp("TOUPPER \"" + ConvertPlaceholders(equals.Expression) + "\"");
					// An expected value containing '$' may hold placeholders known only to CMake,
					// so it is uppercased there; otherwise it is uppercased here, e.g. "stm32"
					// becomes "STM32".
					if (equals.ExpectedValue.Contains("$"))
					{
						var s2 = context.DeclareTemp("TOUPPER \"" + ConvertPlaceholders(equals.ExpectedValue) + "\"");
						return "\"${" + s1 + "}\" STREQUAL \"${" + s2 + "}\"";
					}
					else
						return "\"${" + s1 + "}\" STREQUAL \"" + equals.ExpectedValue.ToUpper() + "\"";
				}
				else
					return "\"" + ConvertPlaceholders(equals.Expression) + "\" STREQUAL \"" + ConvertPlaceholders(equals.ExpectedValue) + "\"";
			case Condition.ReferencesFramework fw:
				return ToDefinedTest(fw.FrameworkID);
			default:
				return $"<INVALID CONDITION: {arg}>";
		}
	}

	public static string ToFrameworkDefine(string frameworkID)
	{
		// Colons and spaces become underscores, e.g. "fw:usb core" gives
		// BSP_FRAMEWORK_fw_usb_core.
		return "BSP_FRAMEWORK_" + frameworkID.Replace(':', '_').Replace(' ', '_');
	}

	public static string ToDefinedTest(string frameworkID)
	{
		return "DEFINED " + ToFrameworkDefine(frameworkID);
	}

	public static TranslatedCondition Translate(Condition condition)
	{
		var ctx = new TempVariableWriter();
		var cmake = RecomposeSingleCondition(condition, ctx);
		return new TranslatedCondition(cmake, ctx);
	}

	public static string ToConfigVariable(string id)
	{
		// Each colon becomes two underscores: "a:b" gives BSP_CONFIGURATION_a__b.
		id = id.Replace(":", "__");
		return "BSP_CONFIGURATION_" + id;
	}

	public static string ConvertPlaceholders(string path)
	{
		// Null or empty paths and paths without any '$' are returned unchanged.
		if (string.IsNullOrEmpty(path) || path.IndexOf('$') == -1)
			return path;

		int idx = 0;
		var str = new System.Text.StringBuilder();
		foreach (System.Text.RegularExpressions.Match m in placeholderRegex.Matches(path))
		{
			var cmakeVar = m.Groups[1].ToString();
			string cmakePlaceholder;
			// SYS: placeholders map to built-in variables, three of them renamed, e.g.
			// $$SYS:MCU_ID$$ gives ${BSP_MCU}; any other name becomes a configuration variable, so
			// $$opt:x$$ gives ${BSP_CONFIGURATION_opt__x}.
			if (cmakeVar.StartsWith("SYS:"))
			{
				var p = cmakeVar.Substring(4);
				if (p == "FAMILY_ID")
					p = "BSP_MCU_FAMILY";
				else if (p == "MCU_ID")
					p = "BSP_MCU";
				else if (p == "BSP_ROOT_FORWARD")
					p = "BSP_ROOT";

				cmakePlaceholder = "${" + p +"}";
			}
			else
				cmakePlaceholder = "${" + ToConfigVariable(cmakeVar) + "}";

			// Copies the literal text between the previous match and this one, then moves idx past
			// the whole $$...$$ match.
			int newStart = m.Groups[0].Index;
			str.Append(path.Substring(idx, newStart - idx));
			str.Append(cmakePlaceholder);
			idx = newStart + m.Groups[0].Length;
		}
		if (idx < path.Length)
			str.Append(path.Substring(idx));

		// Two $(...) forms are translated as well, after the $$...$$ replacement.
		str = str.Replace("$(BSP_ROOT)", "${BSP_ROOT}");
		return str.ToString().Replace("$(ToolchainDir)", "$ENV{TOOLCHAIN_ROOT}");
	}

	static System.Text.RegularExpressions.Regex placeholderRegex = new System.Text.RegularExpressions.Regex(@"\$\$([^\$]+)\$\$");
}
