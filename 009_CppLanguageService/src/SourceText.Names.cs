using System;
using ZalmeZa;

/// <summary>
/// The language service reaches the members of SourceText (the text of a source file with its raw
/// bytes) under these names; each one is the member named in its comment.
/// </summary>
public partial class SourceText
{
	public byte[] Content => Bytes;

	/// <summary>The byte offset (as the engine counts) of line and column coordinates.</summary>
	public int GetOffset(SourceCoordinates coordinates) { return CoordinatesToByteOffset(coordinates); }

	public int ToCharOffset(int byteOffset) { return ByteToCharIndex(byteOffset); }

	public int ToByteOffset(int charOffset) { return CharToByteIndex(charOffset); }

	public int GetByteOffset(int charOffset) { return CharToByteIndex(charOffset); }

	/// <summary>The character offset of line and column coordinates.</summary>
	public int GetFlatIndex(SourceCoordinates coordinates)
	{
		return GetLineStart(coordinates.Line) + coordinates.CharOffset;
	}

	/// <summary>
	/// The trimmed text of the line from a byte offset up to and including the token under the
	/// cursor (a byte offset too; negative for none), cut with the classifier as GetTrimmedLineSegment
	/// cuts it with a lexer.
	/// </summary>
	public string GetTrimmedLineSegment(int startOffset, int cursorOffset, CharClassifier classifier)
	{
		if (startOffset < 0)
			return "";
		int end = (cursorOffset < 0) ? startOffset : cursorOffset;
		while (end < Bytes.Length && Bytes[end] != 10)
			end++;
		string str = System.Text.Encoding.UTF8.GetString(Bytes, startOffset, end - startOffset);
		int charCount = 0;
		if (cursorOffset > startOffset && cursorOffset < Bytes.Length)
			charCount = System.Text.Encoding.UTF8.GetCharCount(Bytes, startOffset, cursorOffset - startOffset);
		CharClassifier.KeywordCategory state = CharClassifier.KeywordCategory.Default;
		foreach (CharClassifier.KeywordMatch token in classifier.Tokenize(str, ref state, true))
			if (token.Start > charCount)
				return str.Substring(0, token.Start).Trim();
		return str.Trim();
	}
}
