using System;

/// <summary>
/// The overloads to show in a method tip (parameter help) for a call being typed.
/// </summary>
[Serializable]
public class MethodTipInfo
{
	public ArgumentHintResult.Entry[] Methods;
	/// <summary>The index of the parameter the caret is in.</summary>
	public int CurrentParameter;
	/// <summary>The 1-based line and column of the bracket that opens the argument list (0 when unknown).</summary>
	public int OpenBracketLine, OpenBracketColumn;
	/// <summary>The list is a template argument list ('&lt;') rather than a call's ('(').</summary>
	public bool IsTemplateArgumentList;
}
