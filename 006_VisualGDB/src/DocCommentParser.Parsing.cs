/*
 * Splits a symbol's comments into blocks, then tries XML documentation before the Doxygen-style
 * fallback.
 */
using Dravidor;

partial class DocCommentParser
{
	public static ParsedComment ParseComment(SymbolDetails symbol) {
		var splittedSections = SplitCommentBlocks(symbol);
		if(splittedSections == null)
			return null;

		return ParseVsDocumentation(splittedSections) ?? ParseData(splittedSections);
	}
}
