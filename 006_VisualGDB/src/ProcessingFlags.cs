using System;

/// <summary>
/// What an outline tree is built from besides the parser's outline: the parsed statement ranges,
/// #include directives, local #defines, and whether adjacent items of one scope are grouped.
/// </summary>
[Flags]
public enum ProcessingFlags
{
	None = 0,
	/// <summary>Statement ranges are merged into the outline.</summary>
	MergeStatements = 1,
	/// <summary>#include directives appear as nodes.</summary>
	ShowIncludes = 2,
	/// <summary>Adjacent items of the same scope are grouped under one node.</summary>
	GroupByScope = 4,
	/// <summary>Local #define directives appear as nodes.</summary>
	ShowDefines = 8,
}
