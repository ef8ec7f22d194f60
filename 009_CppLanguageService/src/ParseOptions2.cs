using System;

/// <summary>
/// What the engine found out about a code completion point besides the suggestions: the
/// language, whether members of a type are being listed, the function whose argument or the type
/// whose value is being typed, and whether a name is being declared there.
/// </summary>
[Serializable]
public class ParseOptions2
{
	public LanguageKind Language = LanguageKind.Cpp;
	/// <summary>TypeQualifier when only type qualifiers can follow; None otherwise.</summary>
	public LanguageKind ExpectedKind;
	/// <summary>The suggestions are members of a type (after ".", "->" or "::").</summary>
	public bool IsMemberAccess;
	/// <summary>The point is inside a preprocessor directive.</summary>
	public bool IsPreprocessorDirective;
	/// <summary>A variable is being declared: the text before the point is a type, so a new name is typed.</summary>
	public bool IsDeclaringVariable;
	/// <summary>The function whose argument is being typed, or null.</summary>
	public string FunctionName;
	/// <summary>The type of the value being typed (a constructed type, or the type expected), or null.</summary>
	public string TypeName;

	/// <summary>
	/// True where names with a leading underscore follow the reserved-name rules: outside member
	/// access, a name from a system header that starts with "_" counts as inherited unless the
	/// project declares it itself.
	/// </summary>
	public bool IsUnderscoreAware()
	{
		return !IsMemberAccess && !IsPreprocessorDirective;
	}

	/// <summary>Code snippets make sense where a statement or an expression can start, not after "." or in a directive.</summary>
	public bool AllowsSnippets()
	{
		return !IsMemberAccess && !IsPreprocessorDirective && !IsDeclaringVariable && ExpectedKind != LanguageKind.TypeQualifier;
	}
}
