using Microsoft.VisualStudio.TextManager.Interop;

/// <summary>
/// The request as the engine's parser reads it (IParseContext): each member goes to the wrapper's
/// own member under its package name. The parser reads ChangeNumber as the request's line and
/// LineNumber as its column.
/// </summary>
internal partial class ParseRequestWrapper : IParseContext
{
	string IParseContext.SourceText { get { return Text; } }
	int IParseContext.ChangeNumber { get { return Line; } }
	int IParseContext.LineNumber { get { return Column; } }
	int IParseContext.ColumnNumber { get { return Column; } }
	// The parser moves the request's column up to the caret when it extends the word there.
	void IParseContext.SetRevision(int revision) { SetColumn(revision); }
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
