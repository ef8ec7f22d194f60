using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;
using ZalmeZa;

/// <summary>
/// Reads and edits the lines of an editor buffer (IVsTextLines) as plain strings, keeping the
/// line endings that the buffer already uses.
/// </summary>
internal static class LineEndings
{
	/// <summary>Every line of the buffer, without line endings.</summary>
	public static string[] ReadAllLines(IVsTextLines buffer)
	{
		Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(buffer.GetLineCount(out int count));
		var lines = new string[count];
		for (int i = 0; i < count; i++)
		{
			Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(buffer.GetLengthOfLine(i, out int length));
			Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(buffer.GetLineText(i, 0, i, length, out string text));
			lines[i] = text ?? "";
		}
		return lines;
	}

	/// <summary>The lines of the buffer (the same as ReadAllLines).</summary>
	public static string[] EnumerateLines(IVsTextLines buffer)
	{
		return ReadAllLines(buffer);
	}

	/// <summary>The lines of the buffer (the same as ReadAllLines).</summary>
	public static string[] SplitLines(IVsTextLines buffer)
	{
		return ReadAllLines(buffer);
	}

	/// <summary>The spaces and tabs at the start of a line; "" past the end of the buffer.</summary>
	public static string GetLeadingSpace(IVsTextLines buffer, int line)
	{
		Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(buffer.GetLineCount(out int count));
		if (line < 0 || line >= count)
			return "";
		Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(buffer.GetLengthOfLine(line, out int length));
		Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(buffer.GetLineText(line, 0, line, length, out string text));
		int i = 0;
		while (i < text.Length && (text[i] == ' ' || text[i] == '\t'))
			i++;
		return text.Substring(0, i);
	}

	/// <summary>
	/// The line ending that ends the given line ("\r\n", "\n" or "\r"); null when the line has
	/// none (the last line) or does not exist.
	/// </summary>
	public static string Detect(IVsTextLines buffer, int line)
	{
		if (line < 0)
			return null;
		Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(buffer.GetLineCount(out int count));
		if (line >= count - 1)
			return null;
		Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(buffer.GetLengthOfLine(line, out int length));
		Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(buffer.GetLineText(line, length, line + 1, 0, out string ending));
		return string.IsNullOrEmpty(ending) ? null : ending;
	}

	/// <summary>The line ending to use after the given line: the one of that line or of the one before it, "\r\n" when the buffer has none.</summary>
	public static string GetLineEnding(IVsTextLines buffer, int line)
	{
		return Detect(buffer, line) ?? Detect(buffer, line - 1) ?? "\r\n";
	}

	/// <summary>Replaces the text between two positions with the given text.</summary>
	public static void ReplaceText(IVsTextLines buffer, SourceCoordinates start, SourceCoordinates end, string text)
	{
		text = text ?? "";
		IntPtr bstr = Marshal.StringToBSTR(text);
		try
		{
			Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(buffer.ReplaceLines(start.Line, start.CharOffset, end.Line, end.CharOffset, bstr, text.Length, null));
		}
		finally
		{
			Marshal.FreeBSTR(bstr);
		}
	}

	/// <summary>Replaces the text between two positions (whole lines when the positions are at line starts).</summary>
	public static void ReplaceLines(IVsTextLines buffer, SourceCoordinates start, SourceCoordinates end, string text)
	{
		ReplaceText(buffer, start, end, text);
	}

	/// <summary>
	/// Inserts lines before the given line (after the last line when it is the line count), each
	/// ending with lineEnding, or with the buffer's own line ending when it is null.
	/// </summary>
	public static void InsertLines(IVsTextLines buffer, int lineIndex, string[] newLines, int column, string lineEnding)
	{
		if (newLines == null || newLines.Length == 0)
			return;
		Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(buffer.GetLineCount(out int count));
		string ending = lineEnding ?? GetLineEnding(buffer, Math.Max(0, Math.Min(lineIndex, count - 1)));
		if (lineIndex >= count)
		{
			// After the last line: the new lines start with a line ending instead of ending with one.
			int last = count - 1;
			Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(buffer.GetLengthOfLine(last, out int lastLength));
			var pos = new SourceCoordinates(last, lastLength);
			ReplaceText(buffer, pos, pos, ending + string.Join(ending, newLines));
			return;
		}
		var at = new SourceCoordinates(lineIndex, column);
		ReplaceText(buffer, at, at, string.Join(ending, newLines) + ending);
	}
}
