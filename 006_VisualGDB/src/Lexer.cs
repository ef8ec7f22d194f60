using System.Collections.Generic;

/// <summary>
/// Splits one line of C/C++-like text into tokens. The lexer state passed by ref carries a block
/// comment that is still open over to the next line.
/// </summary>
public class Lexer
{
    public enum TokenKind
    {
        // Normal state between tokens
        Initial,
        // Comment token; as a state: inside a block comment
        Done2,
        // Word: identifier or number
        b,
        // Character literal
        d,
        // Preprocessor argument (the rest of a directive line)
        e,
        // Preprocessor directive ('#' and its name)
        f,
        // State a parser resets to; lexes like Initial
        g,
        // Keyword from the keyword list
        i,
        // Bracket
        k,
        // String literal
        l,
        // Whole-line literal made by callers
        m,
        // Operator or punctuation
        o,

        // The same kinds under the names the outline parser reads them by
        Identifier = b,
        Keyword = i,
        Marker = k,
        String = l,
        QuotedString = l,
        Operator = o,
        Preprocessor = f,
        // A bracket, as the tooltip builder reads it
        Code = k,
    }

    /// <summary>
    /// One token: kind in f, start column in g, end column (exclusive) in a.
    /// </summary>
    public struct JsonToken
    {
        public TokenKind f;
        public int g;
        public int a;

        public TokenKind Type => f;
        public int BeginPos => g;
        public int End => a;
        public int Length => a - g;
        public TokenKind Kind => f;
        public int StartIndex => g;

        public string Get(string line) => b(line);

        /// <summary>
        /// A lone backslash at the end of its line: the line goes on in the next one.
        /// </summary>
        public bool IsLineContinuation(string line) => a - g == 1 && a == line.TrimEnd().Length && line[g] == '\\';

        public string b(string line) => line.Substring(g, a - g);
    }

    readonly HashSet<string> _Keywords = new HashSet<string>();
    readonly bool _Directives;

    /// <param name="annotatedKeywords">Keywords one a line, each after a one-character annotation; may be null.</param>
    /// <param name="directives">Whether lines starting with '#' are lexed as preprocessor directives.</param>
    public Lexer(string annotatedKeywords, bool directives)
    {
        _Directives = directives;
        if (annotatedKeywords != null)
            foreach (var line in annotatedKeywords.Split('\n'))
                if (line.Trim().Length >= 2)
                    _Keywords.Add(line.Trim().Substring(1));
    }

    public static bool IsIdentifierChar(char c) => char.IsLetterOrDigit(c) || c == '_';

    /// <summary>
    /// Angle brackets: lexed as brackets only when asked for, so parsers may still read them as
    /// comparison or shift operators.
    /// </summary>
    public static bool IsAngleBracket(char c) => c == '<' || c == '>';

    /// <summary>
    /// Opening brackets, angle brackets included.
    /// </summary>
    public static bool IsOpenBracket(char c) => c == '(' || c == '[' || c == '{' || c == '<';

    public JsonToken[] FormatText(string line, ref TokenKind state, bool angleBrackets) => Tokenize(line, ref state, angleBrackets);

    /// <param name="angleBrackets">Whether '&lt;' and '&gt;' are brackets rather than operators.</param>
    public JsonToken[] Tokenize(string line, ref TokenKind state, bool angleBrackets)
    {
        var result = new List<JsonToken>();
        int pos = 0;
        if (state == TokenKind.Done2)
            pos = EndOfBlockComment(line, 0, 0, ref state, result);
        else
            state = TokenKind.Initial;

        if (_Directives && state != TokenKind.Done2)
        {
            int start = pos;
            while (start < line.Length && char.IsWhiteSpace(line[start]))
                start++;
            if (start < line.Length && line[start] == '#')
            {
                int end = start + 1;
                while (end < line.Length && char.IsWhiteSpace(line[end]))
                    end++;
                while (end < line.Length && IsIdentifierChar(line[end]))
                    end++;
                result.Add(new JsonToken { f = TokenKind.f, g = start, a = end });
                int argEnd = end;
                while (argEnd < line.Length && !(line[argEnd] == '/' && argEnd + 1 < line.Length && (line[argEnd + 1] == '/' || line[argEnd + 1] == '*')))
                    argEnd++;
                if (line.Substring(end, argEnd - end).Trim().Length > 0)
                    result.Add(new JsonToken { f = TokenKind.e, g = end, a = argEnd });
                pos = argEnd;
            }
        }

        while (pos < line.Length)
        {
            char c = line[pos];
            if (char.IsWhiteSpace(c))
            {
                pos++;
                continue;
            }
            int start = pos;
            if (c == '/' && pos + 1 < line.Length && line[pos + 1] == '/')
            {
                result.Add(new JsonToken { f = TokenKind.Done2, g = pos, a = line.Length });
                break;
            }
            if (c == '/' && pos + 1 < line.Length && line[pos + 1] == '*')
            {
                state = TokenKind.Done2;
                pos = EndOfBlockComment(line, pos, pos + 2, ref state, result);
                continue;
            }
            if (c == '"' || c == '\'')
            {
                pos++;
                while (pos < line.Length && line[pos] != c)
                    pos += line[pos] == '\\' ? 2 : 1;
                pos = System.Math.Min(pos + 1, line.Length);
                result.Add(new JsonToken { f = c == '"' ? TokenKind.l : TokenKind.d, g = start, a = pos });
                continue;
            }
            if (IsIdentifierChar(c))
            {
                bool number = char.IsDigit(c);
                while (pos < line.Length && (IsIdentifierChar(line[pos]) || (number && line[pos] == '.')))
                    pos++;
                bool keyword = !number && _Keywords.Contains(line.Substring(start, pos - start));
                result.Add(new JsonToken { f = keyword ? TokenKind.i : TokenKind.b, g = start, a = pos });
                continue;
            }
            bool bracket = "()[]{}".IndexOf(c) >= 0 || (angleBrackets && (c == '<' || c == '>'));
            result.Add(new JsonToken { f = bracket ? TokenKind.k : TokenKind.o, g = start, a = ++pos });
        }
        return result.ToArray();
    }

    // Adds the comment token from pos to the closing "*/" (searched from searchFrom, or the line
    // end) and returns the column after it; the state stays Done2 while the comment is open.
    static int EndOfBlockComment(string line, int pos, int searchFrom, ref TokenKind state, List<JsonToken> result)
    {
        int close = searchFrom > line.Length ? -1 : line.IndexOf("*/", searchFrom, System.StringComparison.Ordinal);
        int end = close < 0 ? line.Length : close + 2;
        state = close < 0 ? TokenKind.Done2 : TokenKind.Initial;
        if (end > pos)
            result.Add(new JsonToken { f = TokenKind.Done2, g = pos, a = end });
        return end;
    }
}
