/*
 * Works out which comma-separated argument the cursor is in by lexing the text between a start
 * position and the cursor and counting commas outside any nesting. The constructor takes two
 * starting points from BrowserIndexData: a default span, and a tracked span with a count already
 * made up to it. It also saves the text before the default span as a prefix. TryGetArgumentIndex
 * checks that this prefix still matches and picks a start point. It then tracks parenthesis and
 * bracket nesting across the lexed tokens and, on success, stores the count in CurrentIndex.
 */
using System;
using System.Collections.Generic;

public class ArgumentIndexResolver
{
    /// <summary>
    /// Stack entries for open groups. Flagged is OR-ed onto Parenthesis and masked off again when a
    /// ')' is matched, so it only records how the group was opened.
    /// </summary>
    private enum Nesting
    {
        Parenthesis = 0x1,
        Bracket = 0x2,
        Flagged = 0x8000,
    }

    public readonly BrowserIndexData.IndexEntry[] scanRules;
    private readonly int initialIndex;
    private int currentIndex;
    protected readonly SourcePosition defaultSpan;
    /// <summary>
    /// Position up to which initialIndex commas are already counted; counting resumes one column
    /// after it.
    /// </summary>
    protected readonly SourcePosition trackedSpan;
    public readonly ScanMode2 flavor;

    private readonly bool allowAngleBrackets;
    /// <summary>
    /// Text before defaultSpan. It stays null if the constructor finds no matching line, and then
    /// every lookup returns false.
    /// </summary>
    private readonly string prefix;

    public int CurrentIndex { get { return currentIndex; } }
    public ArgumentIndexResolver(BrowserIndexData data, string text, int line, int column) {
        {
            this.defaultSpan.Line = data.Version;
            this.defaultSpan.Column = data.StartLine;


            // Falls back to the caller's position when the data gives no positive line or column.
            if (this.defaultSpan.Line <= 0 || this.defaultSpan.Column <= 0)
                this.defaultSpan = new SourcePosition { Line = line, Column = column };
        }

        {
            int lineNumber = 1;

            for (int pos = 0; pos < text.Length; pos++)
            {
                if (text[pos] == '\n')
                {
                    if (lineNumber == this.defaultSpan.Line - 1)
                    {
                        int prefixLength = pos + 1 + this.defaultSpan.Column - 1;

                        // A column past the end of the text leaves prefix null.
                        if (prefixLength > text.Length)
                            break;

                        this.prefix = text.Substring(0, prefixLength);

                        break;
                    }

                    lineNumber++;
                }
            }

            this.trackedSpan.Line = data.EndLine;
            this.trackedSpan.Column = data.ColumnCount;

            this.currentIndex = this.initialIndex = data.TotalCount;
            this.flavor = data.Header;
            this.allowAngleBrackets = data.IsValid;

            this.scanRules = data.Entries;
        }
    }

    public bool TryGetArgumentIndex(int line, int column, string text, string lineText, Lexer lexer) {
        if (lexer == null)
            return false;

        // The text before the default span must be unchanged, since the stored spans and count
        // only describe that text.
        if (this.prefix == null || this.prefix.Length > text.Length || text.Substring(0, this.prefix.Length) != this.prefix)
            return false;

        SourcePosition cursor = SourcePosition.At(line, column);

        SourcePosition tracked = this.trackedSpan;

        SourcePosition start;

        int index;

        // If the cursor is past the tracked span, counting resumes from its next column with the
        // stored count instead of starting again from the default span at 0.
        if (tracked.IsValid && SourcePosition.IsAfter(cursor, this.trackedSpan))
        {
            start = this.trackedSpan;
            start.Column++;
            index = this.initialIndex;
        }
        else
        {
            start = this.defaultSpan;
            index = 0;
        }

        if (start.IsValid && !SourcePosition.IsBefore(cursor, start))
        {
            string[] segments;

            // Same line: take columns start.Column up to but not including cursor.Column; e.g.
            // start 5 and cursor 9 gives Substring(4, 4).
            if (start.Line == cursor.Line && lineText != null)
                segments = new string[] { lineText.Substring(start.Column - 1, cursor.Column - start.Column) };
            else
            {
                List<string> lines = new List<string>();
                int lineNumber = 1;
                int lineStart = 0;

                // Collects lines start.Line through cursor.Line; a line is added only when a
                // newline ends it.
                for (int pos = 0; pos < text.Length; pos++)
                {
                    if (text[pos] == '\n')
                    {
                        if (lineNumber >= start.Line)
                            lines.Add(text.Substring(lineStart, pos - lineStart));

                        lineNumber++;
                        lineStart = pos + 1;

                        if (lineNumber > cursor.Line)
                            break;
                    }
                }

                // A single line is cut as in the same-line case; no lines means failure.
                if (lines.Count == 1)
                    segments = new string[] { lines[0].Substring(start.Column - 1, cursor.Column - start.Column) };
                else if (lines.Count < 2)
                    return false;
                else if (lines[0].Length < start.Column - 1)
                    return false;
                else
                {
                    // The first line is trimmed to begin at start.Column and the last to end
                    // before cursor.Column, so the segments cover exactly start to cursor.
                    lines[0] = lines[0].Substring(start.Column - 1);

                    if (lines[lines.Count - 1].Length < cursor.Column - 1)
                        return false;
                        
                    lines[lines.Count - 1] = lines[lines.Count - 1].Substring(0, cursor.Column - 1);
                        
                    segments = lines.ToArray();
                }
            }

            // Lexer state is passed by ref through every segment, so what the lexer was in at the
            // end of one line carries into the next.
            Lexer.TokenKind state = Lexer.TokenKind.Initial;

            Stack<Nesting> nesting = new Stack<Nesting>();

            bool previousIsPlain = true,
                 currentIsPlain = true;

            foreach (string segment in segments)
                foreach (Lexer.JsonToken token in lexer.Tokenize(segment, ref state, !allowAngleBrackets))
                {
                    // Remembers whether the previous token was of kind o; this decides how a
                    // following '(' is pushed.
                    previousIsPlain = currentIsPlain;
                    currentIsPlain = token.f == Lexer.TokenKind.o;

                    // A token whose g is not inside the segment aborts the whole lookup.
                    if (token.g >= segment.Length)
                        return false;
                    else if (token.a == token.g + 1)
                    {
                        char ch = segment[token.g];

                        Lexer.TokenKind kind = token.f;

                        if (kind == Lexer.TokenKind.o)
                        {
                            // Only commas with an empty stack count. E.g. in "a, f(b, c), d" the
                            // inner comma is skipped and the index ends at 2.
                            if (nesting.Count == 0 && ch == ',')
                                index++;
                        }
                        else if (kind == Lexer.TokenKind.k)
                        {
                            switch (ch)
                            {
                                // Angle brackets never change nesting. '>' is skipped unless
                                // flavor is d, and '<' only when allowAngleBrackets is set;
                                // otherwise the lookup fails.
                                case '>':
                                    if (flavor != ScanMode2.d)
                                        continue;
                                    else
                                        return false;
                                case '<':
                                    if (allowAngleBrackets)
                                        continue;
                                    else
                                        return false;
                                // A '(' after a token not of kind o is pushed with Flagged; if it
                                // is still open at the end, the lookup fails.
                                case '(':
                                    if (previousIsPlain)
                                        nesting.Push(Nesting.Parenthesis);
                                    else
                                        nesting.Push(Nesting.Parenthesis | Nesting.Flagged);
                                    break;
                                case '[':
                                    nesting.Push(Nesting.Bracket);
                                    break;
                                case ')':
                                    // A closer must match the innermost opener; an empty stack or
                                    // a mismatch returns false.
                                    if (nesting.Count >= 1 && (nesting.Pop() & ~Nesting.Flagged) == Nesting.Parenthesis)
                                        break;
                                    else
                                        return false;
                                case ']':
                                    if (nesting.Count >= 1 && nesting.Pop() == Nesting.Bracket)
                                        break;
                                    else
                                        return false;
                                // Any brace, opening or closing, ends the lookup with false.
                                case '{':
                                case '}':
                                    return false;
                            }
                        }
                    }
                }

            // Open groups left at the cursor are allowed, except a flagged parenthesis.
            foreach (Nesting entry in nesting)
                if (entry == (Nesting.Parenthesis | Nesting.Flagged))
                    return false;

            // Only a successful lookup updates CurrentIndex; every false return leaves the
            // previous value.
            currentIndex = index;

            return true;
        }

        // Reached when the chosen start is not valid or the cursor lies before it.
        return false;
    }
}
