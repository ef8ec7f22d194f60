using System.Linq;

/// <summary>
/// The engine parser's result in the package's form: CreateParseInfo parses the request and turns
/// the span groups into brace matches, the folding markers into hidden regions and the annotated
/// spans into smart-tag items; a check parse's own reporter (Source) becomes the highlights.
/// </summary>
internal static class ParserProviderExtensions
{
	public static CommandSupport CreateParseInfo(this IParserProvider parser, ParseRequestWrapper request, bool braceMatching, bool hiddenRegions)
	{
		var parsed = parser.Parse(request, braceMatching, hiddenRegions);
		return new CommandSupport
		{
			BraceMatches = parsed.SpanGroups?.Select(g => g.Select(r => new CommentSpanState { StartLine = r.StartLine, StartIndex = r.EndLine, EndLine = r.StartColumn, EndIndex = r.EndColumn }).ToArray()).ToList(),
			RegionStructure = parsed.Markers?.Select(m => new CommandSupport.HiddenRegionInfo { IsHidden = m.IsHidden, Span = m.Span, Banner = m.Text, IsDefault = m.IsDefault }).ToList(),
			Declarations = parsed.Items?.Select(s => new ErrorItem { Text = s.Message, FileName = s.FilePath, Span = s.Span }).ToArray(),
			MarkersOfInterest = parsed.Source as SpanHighlight,
		};
	}
}
