using System;

/// <summary>
/// What the engine reports for declaring a variable that is used but not declared yet: the
/// scopes it could be declared in, what kind of variable it would be and the declaration parts
/// (type and qualifiers) deduced from the use.
/// </summary>
[Serializable]
public class VariableInfo
{
	public CodeModel2.SourceFile[] Scopes;
	public VariableKind Kind;
	/// <summary>The declaration's parts as fixed text and placeholders ("-" or "+" first, as CodeSnippet.CodeLine reads them).</summary>
	public string[] Declaration;
}
