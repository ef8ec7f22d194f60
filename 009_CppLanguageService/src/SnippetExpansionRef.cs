using System;

/// <summary>
/// Where a suggested entity is declared, as the engine reports it with the description of a
/// suggestion: the file and the 0-based line and column.
/// </summary>
[Serializable]
public class SnippetExpansionRef
{
	public string File;
	public int Line;
	public int Column;
	/// <summary>The declaration text the tooltip is made from.</summary>
	public string Declaration;
	/// <summary>The comment lines next to the declaration.</summary>
	public string[] Comments;
}
