using System.Text;

/// <summary>
/// Finds where the escape sequences of terminal output end, so that a terminal can tell a
/// whole sequence from one whose rest has not arrived yet, and turns terminal output into plain
/// text for logs and parsers.
/// </summary>
public static class OutputDecoder
{
	const char ESC = '\x1b', BEL = '\x07';

	/// <summary>
	/// Finds the end of an operating system command (ESC ] ... BEL, or ESC ] ... ESC \) whose
	/// ']' is at start. Returns the index of its terminator (the BEL or the ESC), or -1 when the
	/// terminator has not arrived; length gets the count of characters after the sequence's ESC
	/// up to the end of the terminator.
	/// </summary>
	public static int FindOscEnd(string text, int start, out int length)
	{
		length = 0;
		for (int i = start + 1; i < text.Length; i++)
		{
			char c = text[i];
			if (c == BEL)
			{
				length = i - (start - 1);
				return i;
			}
			if (c == ESC)
			{
				if (i + 1 >= text.Length)
					return -1;
				if (text[i + 1] == '\\')
				{
					length = i + 1 - (start - 1);
					return i;
				}
			}
		}
		return -1;
	}

	/// <summary>
	/// Finds the final character of a control sequence (ESC [ parameters final) whose parameters
	/// start at start: the first character from '@' to '~'. -1 when it has not arrived.
	/// </summary>
	public static int FindCsiEnd(string text, int start)
	{
		for (int i = start; i < text.Length; i++)
		{
			char c = text[i];
			if (c >= '@' && c <= '~')
				return i;
		}
		return -1;
	}

	/// <summary>
	/// The text without its escape sequences (colors, cursor moves, titles) and without the
	/// other control characters but tab; a carriage return starts the line over, as a terminal
	/// would show it. An unfinished sequence at the end is dropped.
	/// </summary>
	public static string Decode(string text)
	{
		if (string.IsNullOrEmpty(text) || (text.IndexOf(ESC) < 0 && text.IndexOf('\r') < 0 && text.IndexOf('\b') < 0))
			return text;
		var result = new StringBuilder(text.Length);
		for (int i = 0; i < text.Length; i++)
		{
			char c = text[i];
			if (c == ESC)
			{
				if (i + 1 >= text.Length)
					break;
				char kind = text[i + 1];
				int end;
				if (kind == '[')
					end = FindCsiEnd(text, i + 2);
				else if (kind == ']')
				{
					int terminator = FindOscEnd(text, i + 1, out int length);
					end = terminator < 0 ? -1 : i + length;
				}
				else if ("()*+#% ".IndexOf(kind) >= 0)
					end = i + 2 < text.Length ? i + 2 : -1;
				else
					end = i + 1;
				if (end < 0)
					break;
				i = end;
			}
			else if (c == '\r')
			{
				// Text after a carriage return overwrites the line, unless nothing follows it.
				if (i + 1 < text.Length && text[i + 1] != '\n')
					result.Length = LineStart(result);
			}
			else if (c == '\b')
			{
				if (result.Length > LineStart(result))
					result.Length--;
			}
			else if (c >= ' ' || c == '\t' || c == '\n')
				result.Append(c);
		}
		return result.ToString();
	}

	static int LineStart(StringBuilder text)
	{
		for (int i = text.Length - 1; i >= 0; i--)
			if (text[i] == '\n')
				return i + 1;
		return 0;
	}
}
