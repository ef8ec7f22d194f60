using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;

/// <summary>
/// The buffer as the engine's tokenizer reads it (ITokenSource): the context is the text buffer,
/// the full text is the file path the service gives for it (as GetText returns), Count its line
/// count, Advance(line) the length of that line and GetTextFor the text of a range.
/// </summary>
internal partial class TextSource
{
    object ITokenSource.Context { get { return TextBuffer; } }

    string ITokenSource.GetFullText() { return GetText(); }

    int ITokenSource.Count { get { int count; return ErrorHandler.Succeeded(textLines.GetLineCount(out count)) ? count : 0; } }

    // The length of the given line, as the engine's line-by-line callers use it.
    int ITokenSource.Advance(int line) { int length; return ErrorHandler.Succeeded(textLines.GetLengthOfLine(line, out length)) ? length : 0; }

    string ITokenSource.GetTextFor(SourceRange range)
    {
        string text;
        return ErrorHandler.Succeeded(textLines.GetLineText(range.Start.Line, range.Start.CharOffset, range.End.Line, range.End.CharOffset, out text)) ? text : null;
    }
}
