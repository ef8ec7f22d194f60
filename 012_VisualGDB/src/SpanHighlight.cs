using Microsoft.VisualStudio.TextManager.Interop;

/// <summary>
/// Highlights collected by a parse for a source; a applies them to the view and returns true when
/// that took care of the parse result.
/// </summary>
internal interface SpanHighlight
{
	bool a(CodeSource source, IVsTextView view);
}
