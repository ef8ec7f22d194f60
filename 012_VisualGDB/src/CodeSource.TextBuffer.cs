using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.TextManager.Interop;

/// <summary>
/// The source as the engine's per-file handler reaches it (ITextBuffer): text access goes to the
/// buffer members, edits, expansions, hidden regions and the reformat edit to the source's own
/// members under their package names.
/// </summary>
internal partial class CodeSource
{
	EditableBuffer Buffer { get { return this; } }

	// The coloured token at the position as the engine's token (default when there is none).
	Token ITextBuffer.GetToken(int line, int column) { var span = Buffer.GetTokenColorInfo(line, column); return span != null ? span.ToToken(line) : default(Token); }
	string ITextBuffer.GetText() { return Buffer.GetText(); }
	string ITextBuffer.GetLine(int line) { return Buffer.GetLine(line); }
	string ITextBuffer.GetText(int startLine, int startColumn, int endLine, int endColumn) { return Buffer.GetText(startLine, startColumn, endLine, endColumn); }
	IVsTextLines ITextBuffer.GetTextLines() { return Buffer.GetTextLines(); }
	int ITextBuffer.ChangeCount { get { return Buffer.ChangeCount; } }
	int ITextBuffer.GetLineCount() { return Buffer.GetLineCount(); }
	string ITextBuffer.GetNewLine(int line) { return Buffer.GetNewLine(line); }
	void ITextBuffer.ApplySpanEdits(IEnumerable<KeyValuePair<TextSpan, string>> edits, IVsTextView view, SourceRange? range) { ApplyTextEdits(edits, view, range); }
	void ITextBuffer.SetSpanTag(object tag, TextSpan span) { SetExpansion(tag, span); }
	void ITextBuffer.InsertAt(string text, SourceRange range) { SetReformatEdit(text, range); }

	// The engine's error annotations become the source's error items (smart tags and error list).
	void ITextBuffer.ApplyChanges(AnnotatedSpan[] spans)
	{
		SetSmartTags(spans?.Select(s => new ErrorItem { Text = s.Message, FileName = s.FilePath, Span = s.Span }).ToArray());
	}

	// The outline blocks of a parse are reported as the document's tasks under the given id (the project path).
	void ITextBuffer.InsertWithSpans(string text, OutlineBlock[] blocks)
	{
		ReportErrors(text, blocks?.Select(b => new DiagnosticItem { Description = b.CollapsedText, HighlightRange = new DiagnosticItem.Location { Line = b.Start.Line, CharOffset = b.Start.CharOffset } }).ToArray());
	}

	// Folding markers become hidden regions: hidden ones start collapsed, default ones are kept for CollapseRegions.
	void ITextBuffer.AddRanges(List<LanguageServiceProviders.MarkerEntry> markers)
	{
		ApplyHiddenRegions(markers?.Select(m => new CommandSupport.HiddenRegionInfo { IsHidden = m.IsHidden, Span = m.Span, Banner = m.Text, IsDefault = m.IsDefault }).ToList());
	}

	// After a parse the view's braces are matched again at the caret.
	void ITextBuffer.AttachView(IVsTextView view) { RefreshBraceMatch(view); }
}
