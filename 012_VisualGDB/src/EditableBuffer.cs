using Microsoft.VisualStudio.TextManager.Interop;

/// <summary>
/// Read access to the text of an open source buffer as the language service's components use it
/// (parsing, adornments, declaration lookup), together with the colouring of its tokens.
/// </summary>
public interface EditableBuffer : ITextBuffer
{
	ColorSpan GetTokenColorInfo(int line, int col);

	string GetText();

	string GetLine(int num);

	string GetText(int iLine, int iStart, int iEndLine, int iEnd);

	IVsTextLines GetTextLines();

	/// <summary>Grows with every edit of the buffer, so a cached result can be checked for staleness.</summary>
	int ChangeCount { get; }

	int GetLineCount();

	/// <summary>The line break that follows the given line.</summary>
	string GetNewLine(int lineNum);
}
