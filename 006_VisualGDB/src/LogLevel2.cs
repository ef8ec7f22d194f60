/// <summary>
/// The stage of source outlining a line of the outliner's debug log comes from; the log prints it
/// in front of each line.
/// </summary>
public enum LogLevel2
{
	Tokens,
	SkippedRanges,
	Preprocessor,
	Statements,
	Blocks,
	Merging,
	OutlineMerging,
	ScopeGrouping,
	RangeMapping,
	RawIncludes,
	IncludeTree,
}
