/*
 * Builds a tree from indented text lines, where a line's depth is its count of leading spaces and
 * tabs. Any following non-blank line indented deeper than a line becomes its descendant. Parse
 * calls ExtractSubGroup repeatedly, and ExtractSubGroup recurses for deeper lines, sharing one
 * position index with its callers so that each line is consumed once.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public static class IndentedLineParser
{
	/// <summary>
	/// Content is trimmed and, when ch is non-zero, cut at its first occurrence: "  foo # x" with
	/// '#' gives indent "  " and content "foo".
	/// </summary>
	static void SplitString(string p, char ch, out string indent, out string content)
	{
		if(p == null)
			p = "";
		int indentLen = 0;
		while(indentLen < p.Length)
		{
			if((p[indentLen] != ' ') && (p[indentLen] != '\t'))			
				break;			
			indentLen++;
		}
		indent = p.Substring(0, indentLen);
		content = p.Substring(indentLen).Trim();
		if(ch != 0)
		{
			int p2 = content.IndexOf(ch);
			if(p2 != -1)
				content = content.Substring(0, p2).Trim();
		}
	}

	public struct IndentedLine
	{
		public string Text;
		public int LineIndex;
		public IndentedLine[] Children;
		public override string ToString()
		{
			return Text;
		}
	}

	/// <summary>
	/// Moves pos past blank or null lines, always advancing at least one line, and reports whether
	/// a line remains.
	/// </summary>
	static bool ContinueReadingLines(string[] lines, ref int pos)
	{
		while(++pos < lines.Length)
		{
			if(!string.IsNullOrEmpty(lines[pos]?.Trim()))
				break;
		}
		return pos < lines.Length;
	}

	public static IndentedLine[] Parse(string[] lines, char separateStringsByChar = '\0')
	{
		List<IndentedLine> result = new List<IndentedLine>();
		if(lines == null)
			lines = new string[0];

		int pos = 0;
		while(pos < lines.Length)
		{
			result.Add(ExtractSubGroup(lines, ref pos, separateStringsByChar));
		}
		return result.ToArray();
	}

	private static IndentedLine ExtractSubGroup(string[] lines, ref int pos, char separateStringsByChar)
	{
		string indent, content;
		SplitString(lines[pos], separateStringsByChar, out indent, out content);
		string indent0 = indent;
		IndentedLine result = new IndentedLine() { Text = content, LineIndex = pos };
		if(ContinueReadingLines(lines, ref pos))
		{
			List<IndentedLine> subGroups = null; ;
			do
			{
				SplitString(lines[pos], separateStringsByChar, out indent, out content);
				// Example: lines a, "  b", "    c", "  d", e give a{b{c}, d} and then e. On
				// return, pos rests on the first line that is not indented deeper, which is
				// re-split to test it.
				if(indent.Length > indent0.Length)
				{
					if(subGroups == null)
						subGroups = new List<IndentedLine>();
					subGroups.Add(ExtractSubGroup(lines, ref pos, separateStringsByChar));
					if(pos >= lines.Length)
						break;
					SplitString(lines[pos], separateStringsByChar, out indent, out content);
				}
			} while(indent.Length > indent0.Length);
			result.Children = subGroups?.ToArray();
		}
		return result;
	}
}
