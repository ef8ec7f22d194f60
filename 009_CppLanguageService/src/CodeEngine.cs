/// <summary>
/// The structural view of one parsed file that the code explorer works on: the entity navigator,
/// the outline and the records the outline was built from, made with the given options.
/// </summary>
internal class CodeEngine
{
	public readonly Navigator Navigator;
	public readonly Statement[] OutlineNodes;
	public readonly OutlineBuilder.OutlineRecord[] OutlineRecords;
	public readonly OutlineBuilder.RuleRecord[] RuleRecords;
	public readonly CodeEngineOptions Options;
	public readonly ParserOptions ParserOptions;

	public CodeEngine(Navigator navigator, Statement[] outlineNodes, OutlineBuilder.OutlineRecord[] outlineRecords, OutlineBuilder.RuleRecord[] ruleRecords, CodeEngineOptions options, ParserOptions parserOptions)
	{
		Navigator = navigator;
		OutlineNodes = outlineNodes ?? new Statement[0];
		OutlineRecords = outlineRecords ?? new OutlineBuilder.OutlineRecord[0];
		RuleRecords = ruleRecords ?? new OutlineBuilder.RuleRecord[0];
		Options = options;
		ParserOptions = parserOptions;
	}
}
