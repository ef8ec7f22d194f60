using System;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// Writes the name of a C/C++ entity (as the engine reports it, e.g. "ns::Cls&lt;int&gt;::Get(int) const")
/// the way MemberFlags ask: runs of whitespace become one space, and the scope, template argument
/// lists and parameter list can be left out. A null name stays null.
/// </summary>
public static class NameFormatter
{
	public static string Format(string name, MemberFlags flags)
	{
		if (name == null)
			return null;
		string result = Regex.Replace(name.Trim(), @"\s+", " ");
		if ((flags & MemberFlags.NoParameters) != 0)
			result = RemoveParameters(result);
		if ((flags & MemberFlags.NoTemplateArguments) != 0)
			result = RemoveBracketed(result, '<', '>');
		if ((flags & MemberFlags.ShortName) != 0)
			result = LastComponent(result);
		return result;
	}

	public static string GetNameByEntityID(string entityID, MemberFlags flags)
	{
		return Format(entityID, flags);
	}

	public static string FormatIdentifier(string name, MemberFlags flags)
	{
		return Format(name, flags);
	}

	/// <summary>The name of a scope (a class or namespace); null for the global scope.</summary>
	public static string FormatScopeName(string scope, MemberFlags flags)
	{
		return string.IsNullOrEmpty(scope) ? null : Format(scope, flags);
	}

	/// <summary>Cuts the parameter list: the text from the first '(' outside template brackets.</summary>
	static string RemoveParameters(string name)
	{
		int depth = 0;
		for (int i = 0; i < name.Length; i++)
		{
			char c = name[i];
			if (c == '<')
				depth++;
			else if (c == '>' && depth > 0)
				depth--;
			else if (c == '(' && depth == 0 && !IsOperatorCall(name, i))
				return name.Substring(0, i).TrimEnd();
		}
		return name;
	}

	/// <summary>True for the "()" of "operator()", which is part of the name.</summary>
	static bool IsOperatorCall(string name, int index)
	{
		return index + 1 < name.Length && name[index + 1] == ')' && name.Substring(0, index).TrimEnd().EndsWith("operator", StringComparison.Ordinal);
	}

	static string RemoveBracketed(string name, char open, char close)
	{
		StringBuilder result = new StringBuilder();
		int depth = 0;
		for (int i = 0; i < name.Length; i++)
		{
			char c = name[i];
			// "operator<" and "operator<<" keep their angle brackets.
			if (c == open && depth == 0 && name.Substring(0, i).TrimEnd().EndsWith("operator", StringComparison.Ordinal))
			{
				result.Append(c);
				continue;
			}
			if (c == open)
				depth++;
			else if (c == close && depth > 0)
				depth--;
			else if (depth == 0)
				result.Append(c);
		}
		return result.ToString();
	}

	/// <summary>The part after the last "::" that is outside brackets and parentheses.</summary>
	static string LastComponent(string name)
	{
		int depth = 0, start = 0;
		for (int i = 0; i < name.Length; i++)
		{
			char c = name[i];
			if (c == '<' || c == '(')
				depth++;
			else if ((c == '>' || c == ')') && depth > 0)
				depth--;
			else if (c == ':' && depth == 0 && i + 1 < name.Length && name[i + 1] == ':')
			{
				start = i + 2;
				i++;
			}
		}
		return name.Substring(start);
	}
}
