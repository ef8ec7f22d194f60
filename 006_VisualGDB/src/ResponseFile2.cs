/*
 * Reads a whole response file and lazily splits its text into argument tokens, undoing a few
 * escapes in each.
 */
using System;
using System.Collections.Generic;

public static class ResponseFile2	//Parses Response file
{
	public static IEnumerable<string> ReadTokens(string path)
	{
		string text = System.IO.File.ReadAllText(path);
		for (int i = 0; i < text.Length; )
		{
			// Backslashes between tokens are skipped like whitespace.
			while (i < text.Length && (char.IsWhiteSpace(text[i]) || text[i] == '\\'))
				i++;
			if (i >= text.Length)
				yield break;
			int start = i;
			bool hasEscapedSpace = false;
			bool hasHash = false;
			bool hasDollar = false;
			int backslashCount;
			if (text[i] != '"')
			{
				backslashCount = 0;
				for (; i < text.Length; i++)
				{
					if (char.IsWhiteSpace(text[i]))
					{
						// A space ends the token unless an odd run of backslashes precedes it. In
						// "a\ b" one backslash keeps the space, giving "a b"; in "a\\ b" two
						// backslashes end the token.
						if (text[i] != ' ' || backslashCount % 2 != 1)
						{
							break;
						}
						hasEscapedSpace = true;
					}
					else if (text[i] == '#')
					{
						hasHash = true;
					}
					else if (text[i] == '$')
					{
						hasDollar = true;
					}
					if (text[i] == '\\')
					{
						backslashCount++;
					}
					else
					{
						backslashCount = 0;
					}
				}
			}
			else
			{
				// A quoted token runs to the next quote with no unescaping, because the escape
				// flags stay false.
				start = ++i;
				while (i < text.Length && text[i] != '"')
				{
					i++;
				}
			}
			string token = text.Substring(start, i - start);
			if (hasEscapedSpace)
			{
				token = token.Replace("\\ ", " ");
			}
			if (hasHash)
			{
				token = token.Replace("\\#", "#");
			}
			if (hasDollar)
			{
				token = token.Replace("$$", "$");
			}
			// Turns an escaped drive colon such as "C\:\x" into "C:\x".
			if (token.Length > 3 && token[1] == '\\' && token[2] == ':')
			{
				token = token.Remove(1, 1);
			}
			yield return token;
			if (i < text.Length && text[i] == '"')
			{
				i++;
			}
		}
	}
}
