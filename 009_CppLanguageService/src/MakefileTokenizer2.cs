/*
 * Splits one line of makefile text into colored tokens. ScanTokens walks the line from left to
 * right, and CreateToken handles each start index. Through GetTokenAt it classifies the line as
 * comment, directive, recipe, assignment, rule or plain text, and GetTokenInfo measures the token
 * that starts there. CreateToken then maps the local TokenKind onto the editor's global TokenKind,
 * a color number and modifiers. GetTokenAt keeps the last classified line in instance fields, so
 * an instance carries state between calls.
 */
using System;
using System.Collections.Generic;

using static System.String;

public class MakefileTokenizer2 : ITokenizer
{
    /// <summary>
    /// Cache for GetTokenAt: the last line text, its classified form, and the range from
    /// _CurrentToken to _CurrentLineLength that ReadLogicalLine reported for it; -1 means nothing
    /// is cached.
    /// </summary>
    string _CacheLine;
    MakefileDocument.MakefileLine _CurrentLine;
    private int _CurrentToken=-1;
    private int _CurrentLineLength=-1;

    /// <summary>
    /// With a non-negative pos, the cached line is reused when pos falls within the cached range
    /// and text still matches the physical line at pos. Otherwise ReadLogicalLine reloads text
    /// through its ref parameter and refills the cache. With a negative pos, which CreateToken
    /// always passes, the given text is classified on its own and stored with -1 bounds. The tests
    /// run in a fixed order and the first match wins.
    /// </summary>
    protected MakefileDocument.MakefileLine GetTokenAt(ITokenSource source, string text, int pos)
    {
        if (pos >= 0)
        {
            if (_CurrentToken >= 0 && _CurrentLineLength >= 0 && _CacheLine!=null &&  _CurrentLine != null && pos >= _CurrentToken && pos <= _CurrentLineLength && text == _CurrentLine.GetPhysicalLine(pos))
                return _CurrentLine;
            _CurrentLineLength = MakefileDocument.MakefileLine.ReadLogicalLine(pos, source,  ref text, out  _CurrentToken);
            _CacheLine = text;
        }
        if (MakefileDocument.CommentLine.IsCommentOrBlank(text))
            return _CurrentLine = new MakefileDocument.CommentLine(text, pos < 0?-1 : _CurrentToken,pos < 0?-1 : _CurrentLineLength);
        if (MakefileDocument.DirectiveLine.IsDirectiveLine(text))
            return _CurrentLine = new MakefileDocument.DirectiveLine(text, pos < 0?-1 : _CurrentToken, pos < 0?-1 : _CurrentLineLength);
        if (MakefileDocument.RecipeLine.IsRecipeLine(text, "\t"))
            return _CurrentLine = new MakefileDocument.RecipeLine(text, pos < 0?-1 : _CurrentToken,pos < 0?-1 : _CurrentLineLength);
        if (MakefileDocument.AssignmentLine.IsAssignment(text))
            return _CurrentLine = new MakefileDocument.AssignmentLine(text, pos < 0?-1 : _CurrentToken, pos < 0? -1 : _CurrentLineLength);
        if (MakefileDocument.RuleLine.IsDefinitionLine(text))
            return _CurrentLine = new MakefileDocument.RuleLine(text, pos < 0?-1 : _CurrentToken, pos < 0? -1 : _CurrentLineLength);
        return _CurrentLine = new MakefileDocument.TextLine(text, pos < 0?-1 : _CurrentToken, pos < 0?-1 : _CurrentLineLength);
    }

    /// <summary>
    /// Returns the token that starts at increment, with an inclusive EndIndex that defaults to the
    /// end of the line. For a logical line spanning several physical lines, whitespace is true only
    /// on the first, so indent, target and name tokens are found only there. Example: if "CC = gcc"
    /// parses with Name "CC", increment 0 gives Assignment 0..1. Increment 2 falls past the name,
    /// finds no special character and gives WhiteSpace 2..7.
    /// </summary>
    protected static TokenSpan GetTokenInfo(MakefileDocument.MakefileLine line, int pos, int increment)
    {
        TokenSpan info = new TokenSpan();
        info.StartIndex = increment;
        info.EndIndex = line.Text.Length - 1;
        bool whitespace = true;
        if (pos >= 0 && line.StartLine != line.EndLine)
        {
            whitespace = line.StartLine == pos;
        }
        if (whitespace && (!IsNullOrEmpty(line.Indent) && increment < line.Indent.Length))
        {
            info.Kind = TokenKind.WhiteSpace;
            info.EndIndex = line.Indent.Length - 1;
            return info;
        }
        if (line is MakefileDocument.CommentLine)
        {
            info.Kind = TokenKind.Comment;
            return info;
        }
        if (line is MakefileDocument.DirectiveLine)
        {
            MakefileDocument.DirectiveLine mLine = line as MakefileDocument.DirectiveLine;
            // The directive keyword after the indent is reported as Variable; text after it falls
            // through to the bracket scan below.
            int endIndex = (line.Indent != null ? line.Indent.Length : 0) + MakefileDocument.GetDirectiveKeyword(mLine.GetDirective()).Length - 1;
            if (endIndex >= increment)
            {
                info.Kind = TokenKind.Variable;
                info.EndIndex = endIndex;
                return info;
            }
            info.Kind = TokenKind.WhiteSpace;
        }
        else if (whitespace && line is MakefileDocument.RuleLine)
        {
            MakefileDocument.RuleLine vLine = line as MakefileDocument.RuleLine;
            int endIndex = (line.Indent != null ? line.Indent.Length : 0) +
                           (vLine != null && vLine.Target != null ? vLine.Target.Length : 0) - 1;
            if (endIndex >= increment)
            {
                info.Kind = TokenKind.Target;
                info.EndIndex = endIndex;
                return info;
            }
            info.Kind=TokenKind.WhiteSpace;
        }
        else if (whitespace && line is MakefileDocument.AssignmentLine)
        {
            MakefileDocument.AssignmentLine cLine = line as MakefileDocument.AssignmentLine;
            int endIndex = (line.Indent != null ? line.Indent.Length : 0) +
                           (cLine != null && cLine.Name != null ? cLine.Name.Length : 0) - 1;
            if (endIndex >= increment)
            {
                info.Kind=TokenKind.Assignment;
                info.EndIndex = endIndex;
                return info;
            }
            info.Kind = TokenKind.WhiteSpace;
        }
        else
        {
            info.Kind = TokenKind.WhiteSpace;
        }

        // A plain stretch stops just before the next '$' or bracket, and a special character at
        // increment becomes a one-character token of its own kind. For "a$(b)", increments 0, 1
        // and 2 give 0..0, Dollar 1..1 and OpenParen 2..2. With no special character left,
        // IndexOfAny returns -1 and the token runs to the end of the line.
        if (info.Kind == TokenKind.WhiteSpace)
        {
            char[] chars = new char[] {'$','[', ']', '(', ')', '{', '}'};
            int j = line.Text.IndexOfAny(chars, increment);
            if (j == increment)
            {
                info.EndIndex = j;
                switch (line.Text[j])
                {
                    case '$':
                        info.Kind = TokenKind.Dollar;
                        break;
                    case '[':
                        info.Kind = TokenKind.OpenSquare;
                        break;
                    case ']':
                        info.Kind = TokenKind.CloseSquare;
                        break;
                    case '(':
                        info.Kind = TokenKind.OpenParen;
                        break;
                    case ')':
                        info.Kind = TokenKind.CloseParen;
                        break;
                    case '{':
                        info.Kind = TokenKind.OpenBrace;
                        break;
                    case '}':
                        info.Kind = TokenKind.CloseBrace;
                        break;
                }
            }
            else if (j > 0)
            {
                info.EndIndex = j - 1;
            }
        }
        return info;
    }

    protected TokenSpan GetTokenInfoAt(ITokenSource source, string text, int pos, int increment)
    
    {
        // Returns null when increment is past the last character.
        if (text.Length - 1 < increment)
            return null;
        MakefileDocument.MakefileLine line = GetTokenAt(source, text, pos);
        return GetTokenInfo(line, pos, increment);
    }

    /// <summary>
    /// Token.Length is filled with the inclusive end index, not a length, and ScanTokens relies on
    /// that to find the next start.
    /// </summary>
    private Token CreateToken(ITokenSource source, string line, int increment)
    {
        var tokenInfo = GetTokenInfoAt(source, line, -1, increment);
        if (tokenInfo == null)
            return new Token { Start = increment, Length = increment };

        Token info = default(Token);
        info.Start = tokenInfo.StartIndex;
        info.Length = tokenInfo.EndIndex;
        info.Line = (int)tokenInfo.Kind;
        info.Modifiers = TokenModifiers.None;
        info.Kind = global::TokenKind.Identifier;
        info.Color = 1;

        switch (tokenInfo.Kind)
        {
            case TokenKind.Comment:
                info.Kind = global::TokenKind.Error;
                info.Color = 3;
                break;
            case TokenKind.Variable:
                info.Kind = global::TokenKind.Keyword;
                info.Color = 2;
                break;
            case TokenKind.Assignment:
                info.Kind = global::TokenKind.String;
                info.Color = 4;
                break;
            case TokenKind.WhiteSpace:
                info.Kind = global::TokenKind.Identifier;
                info.Color = 1;
                break;
            case TokenKind.Target:
                info.Kind = global::TokenKind.Identifier;
                info.Color = 5;
                break;
            case TokenKind.Dollar:
                info.Kind = global::TokenKind.Punctuation;
                info.Color = 1;
                info.Modifiers = TokenModifiers.Static;
                break;
            case TokenKind.OpenSquare:
            case TokenKind.CloseSquare:
            case TokenKind.OpenParen:
            case TokenKind.CloseParen:
            case TokenKind.OpenBrace:
            case TokenKind.CloseBrace:
                info.Kind = global::TokenKind.Identifier;
                info.Color = 1;
                info.Modifiers = TokenModifiers.Const;
                break;
        }

        // Only the token that reaches the end of the line is checked. It gets the Static modifier
        // when the line ends in '$' or '$(', or in '$(' followed only by letters. These are the
        // shapes for which ParseVariableReference offers completion. Example: in "X = $(CF" the
        // last token ends at index 7, which is line.Length - 1, and "CF" after '$(' is all
        // letters.
        bool isVariableReference = (line.EndsWith("$") || line.EndsWith("$(")) && info.Length == line.Length - 1;
        if (!isVariableReference && info.Length == line.Length - 1)
        {
            int referenceStart = line.LastIndexOf("$(");
            if (referenceStart >= 0)
            {
                bool hasNonLetter = false;
                for (int i = referenceStart + "$(".Length; i < line.Length; i++)
                {
                    if (!char.IsLetter(line[i]))
                    {
                        hasNonLetter = true;
                        break;
                    }
                }
                isVariableReference = !hasNonLetter;
            }
        }
        info.Modifiers = isVariableReference ? TokenModifiers.Static : info.Modifiers;
        return info;
    }

    /// <summary>
    /// Returns ScanTokens' lazy iterator, so tokens are computed only as the caller enumerates
    /// them.
    /// </summary>
    public IEnumerable<Token> Tokenize(ITokenSource source, string line, ref int state, ISourceFileHandler handler)
    {
        return ScanTokens(source, line);
    }

    /// <summary>
    /// Each token's end index plus one is the next start. Raising Length to at least i guarantees
    /// progress of at least one character per token. With the tokens from the GetTokenInfo example,
    /// the starts for "CC = gcc" run 0, 2, 8, and then the loop ends.
    /// </summary>
    public IEnumerable<Token> ScanTokens(ITokenSource source, string line)
        {
        for (int i = 0; i < line.Length; )
        {
            var tokenInfo = CreateToken(source, line, i);
            if (tokenInfo.Length < i)
                tokenInfo.Length = i;
            i = tokenInfo.Length + 1;

            yield return tokenInfo;
        }
    }

    /// <summary>
    /// Token bounds as GetTokenInfo computes them; both indexes are inclusive.
    /// </summary>
    protected class TokenSpan
    {
        public int StartIndex;
        public int EndIndex;
        public TokenKind Kind;
    }

    /// <summary>
    /// Local token categories, distinct from global::TokenKind; CreateToken translates them.
    /// </summary>
    protected enum TokenKind
    {
        WhiteSpace,
        Variable,
        Comment,
        Assignment,
        Target,
        Dollar,
        OpenSquare,
        CloseSquare,
        OpenParen,
        CloseParen,
        OpenBrace,
        CloseBrace,
    }
}
