using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MeldeTia.Tools;
using ZalmeZa;
using VisualGDB.Backend;

//In-memory representation of a source file
public partial class SourceText
{
    //The loaded/decoded source file. May be the same as the RAW source file
    public readonly string Text;
    //Here are the raw bytes of the source file, possibly including
    //BOMs etc.
    public readonly byte[] Bytes;
    //Raw byte offsets differ from the offsets within the decoded text
    public readonly bool IsMultiByte;
    public partial struct LineInfo
    {
        public readonly string Text;
        public readonly int LineNumber, Offset;

        public LineInfo(string text, int lineNumber, int offset)
        {
            this.Text = text;
            this.LineNumber = lineNumber;
            this.Offset = offset;
        }
    }
    public struct LineSegment2
    {
        public readonly string Text;
        public readonly int LineNumber, Start, Length, NewlineIndex;

        public int EndOffset
        {
            get { return this.Start + this.Length; }
        }

        public LineSegment2(string text, int lineNumber, int start, int length, int newlineIndex)
        {
            this.Text = text;
            this.LineNumber = lineNumber;
            this.Start = start;
            this.Length = length;
            this.NewlineIndex = newlineIndex;
        }
    }

    public IEnumerable<LineInfo> EnumerateLines()
    {
        int lineIdx = 0, endOfLine;
        for (int startOfLine = 0; startOfLine < Text.Length; startOfLine = endOfLine + 1, lineIdx++)
        {
            endOfLine = Text.IndexOf('\n', startOfLine);
            if (endOfLine == -1)
                endOfLine = Text.Length;
            int length = endOfLine - startOfLine;
            // Drops a '\r' before '\n' so CRLF files give the same line text as LF files.
            if (endOfLine > 0)
                if (Text[endOfLine - 1] == '\r')
                    length--;
            yield return new LineInfo(Text.Substring(startOfLine, length), lineIdx, startOfLine);
        }
    }

    public IEnumerable<LineSegment2> EnumerateSegments()
    {
        int lineIdx = 0, endOfLine;
        // Scanning begins after any leading bytes that OffsetAdjuster.GetBomLength skips, so segment offsets
        // stay raw byte offsets into Bytes.
        for (int startOfLine = OffsetAdjuster.GetBomLength(Bytes); startOfLine < Bytes.Length; startOfLine = endOfLine + 1, lineIdx++)
        {
            endOfLine = DataExtensions.IndexOf(Bytes, (byte)'\n', startOfLine, int.MaxValue);
            if (endOfLine == -1)
                endOfLine = Bytes.Length;
            int length = endOfLine - startOfLine;
            if (endOfLine > 0)
                if (Bytes[endOfLine - 1] == '\r')
                    length--;
            // Length excludes a trailing '\r', so CRLF lines decode without it; NewlineIndex is
            // the byte index of '\n', or Bytes.Length on the last line.
            yield return new LineSegment2(Encoding.UTF8.GetString(Bytes, startOfLine, length), lineIdx, startOfLine, length, endOfLine);
        }
    }

    //Loads source file in a way that allows client to access its text and raw file and get the mapping between them.
    public SourceText(string text)
    {
        this.Text = text;
        this.Bytes = Encoding.UTF8.GetBytes(text);
        this.IsMultiByte = this.Bytes.Length != this.Text.Length;
    }

    //Constructs a file from raw bytes, possibly including BOM etc.
    public SourceText(byte[] bytes)
    {
        this.Bytes = bytes;
        // The BOM is stripped before decoding so that Text starts at the first real character.
        if (this.HasByteOrderMark)
            this.Text = Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3);
        else
            this.Text = Encoding.UTF8.GetString(bytes);
        //During such load, bytes at the beginning can be lost, which would mess up our offset calculations
        IsMultiByte = this.Bytes.Length != this.Text.Length;
    }

    //Converts the offset from the physical file format (typically, UTF-8) to the file contents (that Eclipse uses).
    public int ByteToCharIndex(int offset)
    {
        // Without multi-byte content every byte maps to one char, so offsets pass through
        // unchanged; a BOM alone also makes the lengths differ and takes the slow path.
        if (!this.IsMultiByte)
            return offset;
        int[] offsets = new[]{offset};
        OffsetAdjuster.ConvertOffsets(this.Bytes, offsets);
        return offsets[0];
    }

    //Gets the file content from raw offset and length
    public string GetTextRange(int offset, int length)
    {
        // An offset equal to Bytes.Length is rejected even when length is zero.
        if (offset < 0 || offset >= this.Bytes.Length || length < 0 || offset + length > this.Bytes.Length)
            return null;
        return Encoding.UTF8.GetString(this.Bytes, offset, length);
    }

    //Returns true if this file includes BOM
    public bool HasByteOrderMark
    {
        get
        {
            return this.Bytes.Length >= 3 && this.Bytes[0] == 239 && this.Bytes[1] == 187 && this.Bytes[2] == 191;
        }
    }

    //Converts the offset from the file contents (what Eclipse asks for) to the physical file format (for the debugger).
    public int CharToByteIndex(int offset)
    {
        if (!this.IsMultiByte)
            return offset;
        if (offset <= this.Text.Length)
        {
            // Byte count of the decoded prefix, e.g. "aé" before offset 2 gives 3 bytes. Offsets
            // past the end of Text are returned unchanged.
            offset = Encoding.UTF8.GetByteCount(this.Text.Substring(0, offset));
            // Text excludes the three BOM bytes, but Bytes starts with them, so they are added
            // back.
            if (this.HasByteOrderMark)
                offset += 3;
        }
        return offset;
    }

    //Returns the offset of the start of the given line within the decoded file
    public int GetLineStart(int line)
    {
        int offs = 0;
        // Line numbers are zero-based; a line past the last one yields Text.Length.
        for (int lineIdx = 0; offs < Text.Length; lineIdx++)
        {
            int nextLineIdx = Text.IndexOf('\n', offs);
            if (nextLineIdx == -1)
                nextLineIdx = Text.Length;
            else
                nextLineIdx++;
            if (line == lineIdx)
                return offs;
            offs = nextLineIdx;
        }
        return Text.Length;
    }

    //Converts the source coordinates from the raw string to file (raw content of bytes) offset
    public int CoordinatesToByteOffset(SourceCoordinates coordinates)
    {
        int source = this.GetLineStart(coordinates.Line) + coordinates.CharOffset;
        return this.CharToByteIndex(source);
    }

    //Loads given file
    public static SourceText LoadFile(string path)
    {
        return new SourceText(File.ReadAllBytes(path));
    }

    //Translates the offsets of the annotations into source coordinates and stores them in the annotations
    public void ApplyAnnotationPositions(IEnumerable<Annotation2> annotations)
    {
        List<SourceRangeMapper.AddressedItem<int, Annotation2>> items = annotations.Select(annotation => new SourceRangeMapper.AddressedItem<int, Annotation2>(annotation.i, annotation)).ToList();
        foreach (SourceRangeMapper.AddressedItem<KeyValuePair<SourceCoordinates, int>, Annotation2> item in SourceRangeMapper.TranslateRanges<Annotation2>(this, items))
        {
            Annotation2 annotation = item.Data;
            annotation.h = item.Address.Key;
        }
    }

    //Resolves the text spans of the references from their source coordinates
    public void ResolveReferenceSpans(IEnumerable<Reference2> references)
    {
        Reference2[] sortedReferences = (from reference in references
        orderby reference.h.Line, reference.h.CharOffset
        select reference).ToArray<Reference2>();
        int index = 0;
        using (IEnumerator<SourceText.LineInfo> enumerator = this.EnumerateLines().GetEnumerator())
        {
            while (enumerator.MoveNext())
            {
                SourceText.LineInfo current = enumerator.Current;
                for (; index < sortedReferences.Length; index++)
                {
                    SourceCoordinates coords = sortedReferences[index].h;
                    // References are sorted, so one before the current line cannot match any later
                    // line; it is skipped without a span.
                    if (coords.Line < current.LineNumber)
                    {
                        continue;
                    }
                    // Leave index here so the next line resumes from this reference.
                    if (coords.Line > current.LineNumber)
                    {
                        break;
                    }
                    // Starts scanning one character past the reference start, clamped to the last
                    // character of the line so an offset at the line end stays in range.
                    int k = Math.Min(coords.CharOffset + 1, current.Text.Length - 1);
                    while ((k >= 0) && (k < current.Text.Length))
                    {
                        if (!Lexer.IsIdentifierChar(current.Text[k]))
                        {
                            break;
                        }
                        k++;
                    }
                    // The span runs from the reference start to the first character that fails
                    // Lexer.b, measured in characters of the decoded line.
                    sortedReferences[index].b_2 = new TextSpan { Index = current.LineNumber, Start = coords.CharOffset, Length = k - coords.CharOffset, Source = current.Text };
                }
            }
        }
    }

    //Gets trimmed single-line text from raw offsets
    public string GetTrimmedLineSegment(int startOffset, int cursorOffset, Lexer lexer)
    {
        if (startOffset < 0)
        {
            return "";
        }
        int end = (cursorOffset < 0) ? startOffset : cursorOffset;
        // Extends to the end of the line holding the cursor, or holding startOffset if there is no
        // cursor.
        for (; end < this.Bytes.Length && this.Bytes[end] != 10; end++)
        {
        }
        string str = Encoding.UTF8.GetString(this.Bytes, startOffset, end - startOffset);
        int charCount = 0;
        // Counts characters between start and cursor so the cursor can be compared with token
        // positions in the decoded string.
        if (((cursorOffset > startOffset)) && ((cursorOffset < this.Bytes.Length)))
        {
            int byteCount = cursorOffset - startOffset;
            int i = 0;
            while (i < byteCount)
            {
                int charLength = OffsetAdjuster.GetSequenceLength(this.Bytes[startOffset + i]);
                // Math.Max keeps each step at least one byte, so this loop takes one step per character.
                i += Math.Max(1, charLength);
                charCount++;
            }
        }
        Lexer.TokenKind state = Lexer.TokenKind.Initial;
        Lexer.JsonToken[] tokens = lexer.Tokenize(str, ref state, true);
        for (int i = 0; i < tokens.Length; i++)
        {
            // Cuts the line at the first token starting past the cursor, keeping text up to and
            // including the token under the cursor.
            if (tokens[i].g > charCount)
            {
                return str.Substring(0, tokens[i].g).Trim();
            }
        }
        return str.Trim();
    }
}
