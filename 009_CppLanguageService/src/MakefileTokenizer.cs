/*
 * Produces tokens for one line at a time and carries state between lines through the ref state
 * argument. In normal mode the line is split by a CharClassifier and matches are tokenized by
 * position: the first match is a keyword, later ones are numbers, a ':' merges everything up to it
 * into one token, and a ';' turns the rest of the line into an error. A leading '%' followed by
 * c-sdk sets AnnotatedBlockFlag in state. Later lines are then tokenized with a keyword classifier
 * loaded on demand from settings, whose category is saved in the low 16 bits of state, until a
 * line starting with '%}' resets state to 0.
 */
using System;
using System.Collections.Generic;

internal class MakefileTokenizer : ITokenizer
{
    /// <summary>
    /// Bit 30 of state, set while inside an annotated block. The lower bits hold the classifier
    /// category.
    /// </summary>
    const int AnnotatedBlockFlag = 0x40000000;

    private CharClassifier _AnnotatedClassifier;
    private CharClassifier _Classifier = new CharClassifier(null, false);

    /// <summary>
    /// Built on first use from keywords read through the settings service. If the lookup throws or
    /// yields no keywords, the field stays null; the load is retried on the next call, and
    /// annotated lines get no tokens meanwhile.
    /// </summary>
    private CharClassifier GetAnnotatedClassifier()
    {
        if (_AnnotatedClassifier == null)
        {
            try
            {
                string keywords = ServiceHost.SettingsManager.GetInstance()?.GetLanguageSettings()?.GetAnnotatedKeywords();
                if (keywords != null)
                    _AnnotatedClassifier = new CharClassifier(keywords, false);
            }
            catch
            {
            }
        }
        return _AnnotatedClassifier;
    }

    /// <summary>
    /// Length is set to end minus one, regardless of start. Example: start 4 and end 6 give Start 4
    /// and Length 5.
    /// </summary>
    private static Token MakeToken(LayoutSize color, int start, int end, TokenKind kind)
    {
        return new Token { Color = (uint)color, Start = start, Length = end - 1, Kind = kind };
    }

    public IEnumerable<Token> Tokenize(ITokenSource source, string line, ref int state, ISourceFileHandler handler)
    {
        List<Token> result = new List<Token>();
        CharClassifier.KeywordCategory category = CharClassifier.KeywordCategory.Normal;
        // The plain classifier runs on every line, including annotated ones, where its matches are
        // replaced.
        CharClassifier.KeywordMatch[] matches = _Classifier.Tokenize(line, ref category, false);
        string firstText = null;

        if ((state & AnnotatedBlockFlag) != 0)
        {
            // A line whose trimmed text starts with '%}' closes the block. That two-character
            // marker becomes a keyword token and state drops back to 0.
            if (line.Trim().StartsWith("%}"))
            {
                int endIdx = line.IndexOf("%}");
                if (endIdx >= 0)
                    result.Add(MakeToken(LayoutSize.Medium, endIdx, endIdx + 2, TokenKind.Keyword));
                state = 0;
            }
            else
            {
                CharClassifier annotated = GetAnnotatedClassifier();
                // Resumes the category that the previous line left in the low 16 bits of state.
                category = (CharClassifier.KeywordCategory)(state & 0xFFFF);
                if (annotated != null)
                {
                    matches = annotated.Tokenize(line, ref category, true);
                    foreach (CharClassifier.KeywordMatch match in matches)
                    {
                        // Line carries the category shifted into the top byte. The switch below
                        // maps each category to a token kind and a fixed colour number from 1 to
                        // 4.
                        Token token = new Token { Start = match.Start, Length = match.End - 1, Line = (int)category << 24 };
                        switch (match.Category)
                        {
                            case CharClassifier.KeywordCategory.Error:
                                token.Kind = TokenKind.Error;
                                token.Color = 3u;
                                break;
                            case CharClassifier.KeywordCategory.Comment:
                            case CharClassifier.KeywordCategory.BlockComment:
                            case CharClassifier.KeywordCategory.DocComment:
                                token.Kind = TokenKind.Comment;
                                token.Color = 4u;
                                break;
                            case CharClassifier.KeywordCategory.Keyword:
                            case CharClassifier.KeywordCategory.Directive:
                                token.Kind = TokenKind.Keyword;
                                token.Color = 2u;
                                break;
                            default:
                                token.Kind = TokenKind.Identifier;
                                token.Color = 1u;
                                break;
                        }
                        result.Add(token);
                    }
                }
                // Saves this line's closing category together with the block flag so the next line
                // continues inside the block.
                state = AnnotatedBlockFlag | (int)category;
            }
        }
        else
        {
            for (int i = 0; i < matches.Length; i++)
            {
                CharClassifier.KeywordMatch match = matches[i];
                string text = match.GetText(line);
                if (i == 0)
                    firstText = text;

                // A ';' makes one error token from itself to the end of the line and stops the
                // scan.
                if (text == ";")
                {
                    result.Add(MakeToken(LayoutSize.Large, matches[i].Start, line.Length, TokenKind.Error));
                    break;
                }

                // A ':' discards the tokens so far and emits one token from column 0 through the
                // colon. Matches after it are still tokenized.
                if (text == ":")
                {
                    result.Clear();
                    result.Add(MakeToken(LayoutSize.Tall, 0, matches[i].End, TokenKind.Number));
                }
                else if (text == "." && i < matches.Length - 1)
                {
                    i++;
                    result.Add(MakeToken(LayoutSize.Wide, 0, matches[i].End, TokenKind.Number));
                }
                else
                {
                    // Starts the annotated block only when '%' is the first match and c-sdk, in
                    // any case, follows after whitespace. The token spans from '%' through c-sdk,
                    // and the rest of the line is not tokenized.
                    if (i == 0 && text == "%" && line.Substring(match.End).TrimStart().ToLower().StartsWith("c-sdk"))
                    {
                        int sdkIdx = line.IndexOf("c-sdk", match.End, StringComparison.InvariantCultureIgnoreCase);
                        if (sdkIdx < 0)
                            continue;
                        result.Add(MakeToken(LayoutSize.Medium, match.Start, sdkIdx + 5, TokenKind.Keyword));
                        state = AnnotatedBlockFlag;
                        break;
                    }

                    if (i == 0)
                        result.Add(MakeToken(LayoutSize.Medium, matches[i].Start, matches[i].End, TokenKind.Keyword));
                    else
                        result.Add(MakeToken(LayoutSize.Small, matches[i].Start, matches[i].End, TokenKind.Number));
                }
            }

            // When the first match is jmp in any case, the last token whose Color is 1 gets Color
            // 5. The token is read, changed and written back into the list.
            if (firstText?.ToLower() == "jmp")
            {
                for (int i = result.Count - 1; i >= 0; i--)
                {
                    Token token = result[i];
                    if (token.Color == 1u)
                    {
                        token.Color = 5u;
                        result[i] = token;
                        break;
                    }
                }
            }
        }

        return result;
    }
}
