using Microsoft.VisualStudio.TextManager.Interop;

/// <summary>
/// The request as the engine's parser reads it (IParseContext): each member goes to the wrapper's
/// own member under its package name.
/// </summary>
internal partial class ParseRequestWrapper : IParseContext
{
	string IParseContext.SourceText { get { return Text; } }
	int IParseContext.ChangeNumber { get { return Timestamp; } }
	int IParseContext.LineNumber { get { return Line; } }
	int IParseContext.ColumnNumber { get { return Column; } }
	// The parser stamps the request with the buffer revision it parsed.
	void IParseContext.SetRevision(int revision) { request.Timestamp = revision; }
	ISourceFileHandler IParseContext.FileHandler { get { return SourceContext; } }
	IVsTextView IParseContext.TextView { get { return View; } }
	Token IParseContext.Token { get { var token = TokenData; return token != null ? token.ToToken(Line) : default(Token); } }
	ITextBuffer IParseContext.TextAccessor { get { return Buffer; } }
	LanguageServiceProviders.TriggerKind IParseContext.ParseScope { get { return (LanguageServiceProviders.TriggerKind)(int)Status; } }
	bool IParseContext.IsIncremental { get { return IsSinkFlagged; } }
	LineColumnRange IParseContext.Document { get { var span = Span; return span == null ? null : new LineColumnRange { StartLine = span.StartLine, StartColumn = span.StartIndex, EndLine = span.EndLine, EndColumn = span.EndIndex }; } }
	string IParseContext.Directory { get { return ViewName; } }
	bool IParseContext.RequiresFullParse { get { return HasFileName; } }
}
