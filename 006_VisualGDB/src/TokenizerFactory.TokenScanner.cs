using System.Collections.Generic;

internal partial class TokenizerFactory
{
    /// <summary>
    /// Splits lines of a CMake script into tokens: command names and unquoted arguments, quoted
    /// strings, bracket arguments ([[...]]), comments, and the brackets the parser nests by: "(" and
    /// ")" of a command, "$&lt;" and "&gt;" of a generator expression. Whitespace gives no token. The
    /// state passed by ref carries a quoted string, bracket argument or bracket comment that is
    /// still open at the end of one line over to the next one; it is Default between tokens.
    /// </summary>
    public class TokenScanner
    {
        public enum TokenKind
        {
            /// <summary>Between tokens (as a state: nothing open).</summary>
            Default,
            /// <summary>A word that may name a command: a letter or '_' followed by letters, digits and '_'.</summary>
            Identifier,
            /// <summary>Any other unquoted argument (paths, ${VAR} references, options...).</summary>
            UnquotedArgument,
            /// <summary>A quoted string that starts and ends on its line, quotes included.</summary>
            QuotedString,
            /// <summary>A part of a quoted string that goes over several lines (as a state: inside it).</summary>
            MultilineString,
            /// <summary>A bracket argument ([[...]], [=[...]=]...) or its part on one line (as a state: inside it).</summary>
            BracketArgument,
            /// <summary>"(", ")", "$&lt;" or the "&gt;" that closes a generator expression.</summary>
            Bracket,
            /// <summary>A line comment ('#' to the end of the line).</summary>
            Comment,
            /// <summary>A bracket comment (#[[...]]) or its part on one line (as a state: inside it).</summary>
            BracketComment,
        }

        /// <summary>One token: its kind and the columns it covers (EndIndex is one past its last character).</summary>
        public struct LexToken
        {
            public TokenKind AnyTokenType;
            public int StartIndex;
            public int EndIndex;

            public int Length => EndIndex - StartIndex;
        }

        /// <summary>
        /// Tokens that are no part of the script's commands (comments): parsers skip them.
        /// </summary>
        public static bool IsFake(TokenKind kind) => kind == TokenKind.Comment || kind == TokenKind.BracketComment;

        public LexToken[] Tokenize(string line, ref TokenKind state)
        {
            var result = new List<LexToken>();
            line = line ?? "";
            int pos = 0;

            // A construct left open by the previous line goes on first. The nesting level of a
            // bracket argument or comment is not carried over, so it ends at the first "]=*]".
            if (state == TokenKind.MultilineString)
            {
                int end = FindStringEnd(line, 0);
                Add(result, TokenKind.MultilineString, 0, end < 0 ? line.Length : end + 1);
                if (end < 0)
                    return result.ToArray();
                pos = end + 1;
            }
            else if (state == TokenKind.BracketArgument || state == TokenKind.BracketComment)
            {
                int end = FindBracketEnd(line, 0, -1);
                Add(result, state, 0, end < 0 ? line.Length : end);
                if (end < 0)
                    return result.ToArray();
                pos = end;
            }
            state = TokenKind.Default;

            int genexDepth = 0;
            while (pos < line.Length)
            {
                char c = line[pos];
                if (char.IsWhiteSpace(c))
                {
                    pos++;
                    continue;
                }

                int level;
                if (c == '#')
                {
                    if (IsBracketOpen(line, pos + 1, out level))
                    {
                        int end = FindBracketEnd(line, pos + level + 3, level);
                        if (end < 0)
                        {
                            Add(result, TokenKind.BracketComment, pos, line.Length);
                            state = TokenKind.BracketComment;
                            return result.ToArray();
                        }
                        Add(result, TokenKind.BracketComment, pos, end);
                        pos = end;
                        continue;
                    }
                    Add(result, TokenKind.Comment, pos, line.Length);
                    break;
                }

                if (c == '(' || c == ')')
                {
                    Add(result, TokenKind.Bracket, pos, pos + 1);
                    pos++;
                    continue;
                }

                if (c == '$' && pos + 1 < line.Length && line[pos + 1] == '<')
                {
                    Add(result, TokenKind.Bracket, pos, pos + 2);
                    genexDepth++;
                    pos += 2;
                    continue;
                }

                if (c == '>' && genexDepth > 0)
                {
                    Add(result, TokenKind.Bracket, pos, pos + 1);
                    genexDepth--;
                    pos++;
                    continue;
                }

                if (c == '"')
                {
                    int end = FindStringEnd(line, pos + 1);
                    if (end < 0)
                    {
                        Add(result, TokenKind.MultilineString, pos, line.Length);
                        state = TokenKind.MultilineString;
                        return result.ToArray();
                    }
                    Add(result, TokenKind.QuotedString, pos, end + 1);
                    pos = end + 1;
                    continue;
                }

                if (c == '[' && IsBracketOpen(line, pos, out level))
                {
                    int end = FindBracketEnd(line, pos + level + 2, level);
                    if (end < 0)
                    {
                        Add(result, TokenKind.BracketArgument, pos, line.Length);
                        state = TokenKind.BracketArgument;
                        return result.ToArray();
                    }
                    Add(result, TokenKind.BracketArgument, pos, end);
                    pos = end;
                    continue;
                }

                // An unquoted argument runs up to whitespace, a bracket, a quote or a comment;
                // a backslash keeps the character after it in the argument.
                int start = pos;
                while (pos < line.Length)
                {
                    char ch = line[pos];
                    if (ch == '\\' && pos + 1 < line.Length)
                    {
                        pos += 2;
                        continue;
                    }
                    if (char.IsWhiteSpace(ch) || ch == '(' || ch == ')' || ch == '"' || ch == '#')
                        break;
                    if (ch == '$' && pos + 1 < line.Length && line[pos + 1] == '<')
                        break;
                    if (ch == '>' && genexDepth > 0)
                        break;
                    pos++;
                }
                Add(result, IsIdentifier(line, start, pos) ? TokenKind.Identifier : TokenKind.UnquotedArgument, start, pos);
            }
            return result.ToArray();
        }

        static void Add(List<LexToken> tokens, TokenKind kind, int start, int end)
        {
            tokens.Add(new LexToken { AnyTokenType = kind, StartIndex = start, EndIndex = end });
        }

        static bool IsIdentifier(string line, int start, int end)
        {
            if (end <= start || !(char.IsLetter(line[start]) || line[start] == '_'))
                return false;
            for (int i = start + 1; i < end; i++)
                if (!(char.IsLetterOrDigit(line[i]) || line[i] == '_'))
                    return false;
            return true;
        }

        /// <summary>The column of the quote that closes a string whose text starts at start; -1 when the line ends first.</summary>
        static int FindStringEnd(string line, int start)
        {
            for (int i = start; i < line.Length; i++)
            {
                if (line[i] == '\\')
                    i++;
                else if (line[i] == '"')
                    return i;
            }
            return -1;
        }

        /// <summary>Whether "[", some '=' and "[" start at pos; level is the number of '='.</summary>
        static bool IsBracketOpen(string line, int pos, out int level)
        {
            level = 0;
            if (pos >= line.Length || line[pos] != '[')
                return false;
            int i = pos + 1;
            while (i < line.Length && line[i] == '=')
                i++;
            if (i >= line.Length || line[i] != '[')
                return false;
            level = i - pos - 1;
            return true;
        }

        /// <summary>
        /// The column just past the "]=...=]" that closes a bracket of the given level (any level
        /// when it is negative), searched from start; -1 when the line ends first.
        /// </summary>
        static int FindBracketEnd(string line, int start, int level)
        {
            for (int i = start; i < line.Length; i++)
            {
                if (line[i] != ']')
                    continue;
                int j = i + 1;
                while (j < line.Length && line[j] == '=')
                    j++;
                if (j < line.Length && line[j] == ']' && (level < 0 || j - i - 1 == level))
                    return j + 1;
            }
            return -1;
        }
    }
}
