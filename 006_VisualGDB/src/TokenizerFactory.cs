using System;
using System.Collections.Generic;
using MeldeTia.Tools;
using ZalmeZa;

// a helper for tokenizing source code
internal partial class TokenizerFactory
{
    // Helper for tokenizing supplied 'lines' array. Every line in that array (which represents the source code) has the corresponding number in the 'firstLineIndex' argument.
    public static TokenStream Tokenize(string name, string[] lines, int firstLineIndex = 0)
    {
        var tokenizer = new TokenScanner();
        // The scanner mode is carried from line to line by ref, so a construct left open at the
        // end of one line continues on the next; lines must be tokenized in order.
        var mode = TokenScanner.TokenKind.Default;
        var tlines = new SourceLine[lines.Length];
        var tt = new TokenStream() { Lines = tlines, Source = name, FirstLine = firstLineIndex };
        for (int i = 0; i < lines.Length; i++)
            tlines[i] = new SourceLine { Offset = i + firstLineIndex, Text = lines[i], Owner = tt, Tokens = tokenizer.Tokenize(lines[i], ref mode) };
        return tt;
    }

    public class SourceLine
    {
        public int Offset;
        public string Text;
        public TokenStream Owner;
        public TokenScanner.LexToken[] Tokens;
    }

    public class TokenStream
    {
        public SourceLine[] Lines;                       // Individual lines containing their tokenization infortmation
        public string Source;                            // Name of the tokenized block
        public int FirstLine;                            // Number of the first line (to match the line numbers in the document and in the tokens)

        public SourceLine GetLine(int lineIndex)
        {
            // Converts a document line number to an array index; with FirstLine 10, line 12 reads
            // Lines[2].
            return Lines.TryGet(lineIndex - FirstLine);
        }

        public IEnumerable<Token> EnumerateTokens(int firstIndex, bool includeEnd = true)
        {
            // A start before the first stored line is clamped to 0 rather than skipping tokens.
            int start = firstIndex - FirstLine;
            if (start < 0)
                start = 0;

            for (int i = start; i < Lines.Length; i++)
            {
                foreach (var t in Lines[i].Tokens)
                {
                    // Tokens the scanner marks as fake are never yielded, so callers see only real
                    // source tokens.
                    if (TokenScanner.IsFake(t.AnyTokenType))
                        continue;

                    yield return new Token { Line = Lines[i], Span = t };
                }
            }

            // The trailing default Token has a null Line, so its LineNumber is -1 and its Value is
            // empty; it marks the end of the stream for parsers.
            if (includeEnd)
                yield return default(Token);
        }

        public CMakeNode.CommandNode ReadFirstToken(int firstIndex)
        {
            // MoveNext only fails when includeEnd is false or nothing is yielded; with includeEnd
            // true the end marker always follows.
            using (var e = EnumerateTokens(firstIndex, true).GetEnumerator())
            {
                if (!e.MoveNext())
                    throw new Exception($"No tokens at {Source}, line {firstIndex + 1}");
                return CMakeNode.CommandNode.Parse(e);
            }
        }

        public override string ToString()
        {
            return Source;
        }
    }

    // Reference to a single logical token together with the source code line containing it
    public struct Token
    {
        // Value of the token
        public TokenScanner.LexToken Span;
        // Reference to a containing line
        public SourceLine Line;

        public TokenScanner.TokenKind Kind => Span.AnyTokenType;
        public int LineNumber => Line?.Offset ?? -1;

        public SourceCoordinates Start => new SourceCoordinates(LineNumber, Span.StartIndex);
        public SourceCoordinates End => new SourceCoordinates(LineNumber, Span.EndIndex);
        public string Value
        {
            get
            {
                // Out-of-range or inverted spans, and the end marker with no line, give an empty
                // string instead of throwing from Substring.
                if (Line?.Text == null || Span.StartIndex < 0 || Span.StartIndex > Line.Text.Length || Span.EndIndex > Line.Text.Length || Span.EndIndex < Span.StartIndex)
                    return "";
                return Line.Text.Substring(Span.StartIndex, Span.Length);
            }
        }

        public override string ToString()
        {
            return Value;
        }

        // Offset in the actual source as an index of the first character in the token
        public int StartOffset => Span.StartIndex;
    }
}
