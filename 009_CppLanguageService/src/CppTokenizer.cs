/*
 * Turns one line of C or C++ text into colored tokens for the editor. A CharClassifier, built from
 * the service's annotated keyword list, splits the line into category matches. TokenizeWithState
 * maps each match to a Token with a kind, a color and modifier flags, and adds one-character
 * marker tokens before tokens flagged Const. When a source session is supplied, it also recolors
 * tokens from the session's symbol information. It then returns the category still open at the end
 * of the line, packed into the integer state that the next line starts from, and it caches the
 * C-versus-C++ decision per source context under a lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ZalmeZa;

internal class CppTokenizer : IStatefulTokenizer, ITokenizer
{
    private readonly CharClassifier classifier;
    private readonly CppLanguageService.CppLanguageServiceObject languageService;
    /// <summary>
    /// Entries of the SpecialCommentPrefixes setting split on ';' with empty entries dropped, so an
    /// unset or empty setting yields no prefixes and comments keep the plain color.
    /// </summary>
    private readonly string[] commentPrefixes;

    /// <summary>
    /// Holds only the '#'-prefixed entries of the annotated keyword list, minus "#not_keyword" and
    /// "#defined"; the classifier still receives the unfiltered list.
    /// </summary>
    public readonly IEnumerable<string> AnnotatedKeywords;

    /// <summary>
    /// lastContext and isCppFile cache the language decision for the last source context seen; both
    /// are read and written only inside the lock on syncRoot.
    /// </summary>
    private object lastContext;
    private bool isCppFile;
    private object syncRoot = new object();

    public CppTokenizer(CppLanguageService.CppLanguageServiceObject languageService)
    {
        this.languageService = languageService;
        commentPrefixes = (languageService.Settings.Comments.SpecialCommentPrefixes ?? "").Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

        string annotatedKeywords = languageService.GetAnnotatedKeywords();
        var directives = new List<string>();
        if (annotatedKeywords != null)
        {
            // The keyword list is newline-separated; a null list leaves AnnotatedKeywords empty
            // but is still passed to the classifier.
            foreach (string keyword in annotatedKeywords.Split('\n'))
            {
                if (keyword != "#not_keyword" && keyword != "#defined" && keyword.StartsWith("#"))
                    directives.Add(keyword);
            }
        }
        AnnotatedKeywords = directives;
        classifier = new CharClassifier(annotatedKeywords, true);
    }

    /// <summary>
    /// The line state keeps the classifier category in the bits from 24 up and a diagnostic flag in
    /// bit 0, so shifting right by 24 recovers the category; for example, a state of (5 &lt;&lt;
    /// 24) | 1 gives category 5.
    /// </summary>
    internal static CharClassifier.KeywordCategory GetTokenCategory(int state)
    {
        return (CharClassifier.KeywordCategory)(state >> 24);
    }

    /// <summary>
    /// Starts every call from the Default category, so a construct left open on the previous line
    /// is not carried in; the overload with a ref category does carry it.
    /// </summary>
    public CharClassifier.KeywordMatch[] TokenizeLine(string text, bool isCpp = true)
    {
        CharClassifier.KeywordCategory category = CharClassifier.KeywordCategory.Default;
        return classifier.Classify(text, ref category, isCpp);
    }

    public CharClassifier.KeywordMatch[] TokenizeWithState(string text, ref CharClassifier.KeywordCategory category, bool isCpp = true)
    {
        return classifier.Classify(text, ref category, isCpp);
    }

    /// <summary>
    /// Full per-line colorizer. state brings in the category from the previous line and returns the
    /// category at the end of this one; a line of -1 turns off the diagnostic lookup and is what
    /// Tokenize passes. inArgumentList changes how commas and identifiers are flagged.
    /// </summary>
    public IEnumerable<Token> TokenizeWithState(ITokenSource source, int line, string text, ref int state, ISourceFileHandler handler, bool inArgumentList)
    {
        var session = handler as SourceFileSession;

        bool isCpp;
        lock (syncRoot)
        {
            object context = source != null ? source.Context : null;
            // The language is recomputed only when the source context changes, so later lines from
            // the same context reuse the cached answer.
            if (lastContext != context)
            {
                lastContext = context;
                string fileName = source != null ? source.GetFullText() : null;
                // With a session, its IsNotDetached value decides; without one, a ".c" extension
                // in any letter case on the string from GetFullText selects C, and everything else
                // selects C++.
                if (session != null)
                    isCppFile = session.IsNotDetached;
                else if (fileName != null && StringComparer.InvariantCultureIgnoreCase.Compare(Path.GetExtension(fileName), ".c") == 0)
                    isCppFile = false;
                else
                    isCppFile = true;
            }
            isCpp = isCppFile;
        }

        bool hasDiagnostic = false;
        // The diagnostic lookup needs both a session and a real line number.
        if (session != null && line != -1)
            hasDiagnostic = session.HasDiagnosticAt(line);

        CharClassifier.KeywordCategory category = GetTokenCategory(state);
        // Classify advances category by reference; its final value becomes the outgoing state
        // written after the loop.
        CharClassifier.KeywordMatch[] matches = classifier.Classify(text, ref category, isCpp);

        bool suggestNames = languageService.Settings.CodeCompletion.SuggestNamesWhileTyping;
        bool highlightReferences = languageService.Settings.BracketHighlight.HighlightSameVariableReferences;

        bool conditionalDirective = false;
        // A line whose first match is a directive ending in "if", such as "#if" or "#elif", counts
        // as a conditional; inside it the word "defined" is later colored as a keyword instead of
        // an identifier.
        if (matches != null && matches.Length != 0 && matches[0].Category == CharClassifier.KeywordCategory.Directive)
        {
            try
            {
                if (text.Substring(matches[0].Start, matches[0].GetLength()).EndsWith("if"))
                    conditionalDirective = true;
            }
            catch
            {
            }
        }

        var tokens = new List<Token> { Capacity = matches.Length };
        bool lastWasAssignment = false;

        for (int index = 0; index < matches.Length; index++)
        {
            var match = matches[index];
            // Length is set to match.End - 1 and later compared with character positions, so it is
            // used as an end position rather than a count; Line holds the match category shifted
            // into the top byte.
            var token = new Token
            {
                Start = match.Start,
                Length = match.End - 1,
                Line = (int)match.Category << 24
            };

            // This is reassigned on every match, so after the loop it only tells whether the
            // line's last match was a lone '=' operator.
            lastWasAssignment = match.Category == CharClassifier.KeywordCategory.Operator && match.GetLength() == 1 && match.Start < text.Length && text[match.Start] == '=';

            CharClassifier.KeywordCategory effectiveCategory = match.Category;
            // Every category in the FirstRawString..LastRawString range is colored like a
            // multi-line string.
            if (effectiveCategory >= CharClassifier.KeywordCategory.FirstRawString && effectiveCategory <= CharClassifier.KeywordCategory.LastRawString)
                effectiveCategory = CharClassifier.KeywordCategory.MultiLineString;

            switch (effectiveCategory)
            {
                case CharClassifier.KeywordCategory.Comment:
                    token.Kind = TokenKind.Error;
                    token.Color = 3u;
                    // Substring failures are swallowed here and in the other cases, so a bad match
                    // span only loses its extra flags and the token is still emitted.
                    try
                    {
                        string comment = text.Substring(match.Start, match.GetLength());
                        // A comment that starts with any configured special prefix gets color 31
                        // instead of 3.
                        foreach (string prefix in commentPrefixes)
                        {
                            if (comment.StartsWith(prefix))
                                token.Color = 31u;
                        }
                    }
                    catch
                    {
                    }
                    break;

                case CharClassifier.KeywordCategory.String:
                case CharClassifier.KeywordCategory.MultiLineString:
                    token.Kind = TokenKind.Comment;
                    token.Color = 4u;
                    break;

                case CharClassifier.KeywordCategory.IncludeString:
                    token.Kind = TokenKind.Comment;
                    token.Color = 4u;
                    // Single delimiter characters of an include path, and the two-character pairs
                    // listed below, get the Static flag; any other include text keeps only the
                    // string color.
                    if (match.GetLength() == 1)
                    {
                        switch (text[match.Start])
                        {
                            case '"':
                            case '/':
                            case '<':
                            case '>':
                            case '\\':
                                token.Modifiers |= TokenModifiers.Static;
                                break;
                        }
                    }
                    else if (match.GetLength() == 2)
                    {
                        string pair = text.Substring(match.Start, 2);
                        if (pair == "<>" || pair == "\"\"" || pair == "/\"" || pair == "/>")
                            token.Modifiers |= TokenModifiers.Static;
                    }
                    break;

                case CharClassifier.KeywordCategory.Keyword:
                    ColorizeKeyword(ref token, text, match);
                    break;

                case CharClassifier.KeywordCategory.Directive:
                    token.Kind = TokenKind.Keyword;
                    token.Color = 30u;
                    token.Modifiers |= TokenModifiers.Static;
                    try
                    {
                        // Directives that ParseDirective recognizes, meaning it returns a nonzero
                        // result, are also flagged Const.
                        if (PreprocessorLines.ParseDirective(text.Substring(match.Start, match.GetLength())) != 0)
                            token.Modifiers |= TokenModifiers.Const;
                    }
                    catch
                    {
                    }
                    break;

                case CharClassifier.KeywordCategory.Bracket:
                    // Every bracket is Const, which also triggers the marker-token step after the
                    // switch.
                    token.Modifiers |= TokenModifiers.Const;
                    try
                    {
                        string bracketText = text.Substring(match.Start, match.GetLength());
                        // Opening '(' and '<' are flagged Deprecated, and also Static when name
                        // suggestions are on; ')' is flagged Virtual.
                        if (bracketText == "(" || bracketText == "<")
                        {
                            if (suggestNames)
                                token.Modifiers |= TokenModifiers.Static;
                            token.Modifiers |= TokenModifiers.Deprecated;
                        }
                        else if (bracketText == ")")
                        {
                            token.Modifiers |= TokenModifiers.Virtual;
                        }
                    }
                    catch
                    {
                    }
                    token.Kind = TokenKind.Operator;
                    token.Color = 1u;
                    break;

                case CharClassifier.KeywordCategory.Operator:
                    try
                    {
                        string op = text.Substring(match.Start, match.GetLength());
                        // Member-access operators are always Static; '&' is Static only when name
                        // suggestions are on; a comma outside an argument list is Abstract.
                        if (op == "." || op == "->" || op == "::")
                            token.Modifiers |= TokenModifiers.Static;
                        else if (op == "&" && suggestNames)
                            token.Modifiers |= TokenModifiers.Static;
                        else if (op == "," && !inArgumentList)
                            token.Modifiers |= TokenModifiers.Abstract;
                    }
                    catch
                    {
                    }
                    token.Kind = TokenKind.Identifier;
                    token.Color = 5u;
                    break;

                case CharClassifier.KeywordCategory.Identifier:
                case CharClassifier.KeywordCategory.MacroIdentifier:
                    if (suggestNames)
                    {
                        // The suggestion is suppressed in three cases. The first is a name that
                        // directly follows class, enum, struct, union, typedef or namespace,
                        // checked only when there is no session or its IsNotDetached is true. The
                        // second is a name starting with a digit. The third is any identifier on
                        // an argument-list line that contains a comma anywhere.
                        bool suppressSuggestion = false;
                        if (index > 0 && matches[index - 1].Category == CharClassifier.KeywordCategory.Keyword)
                        {
                            string previous = text.Substring(matches[index - 1].Start, matches[index - 1].GetLength());
                            if (session?.IsNotDetached ?? true)
                            {
                                if (previous == "class" || previous == "enum" || previous == "struct" || previous == "union" || previous == "typedef" || previous == "namespace")
                                    suppressSuggestion = true;
                            }
                        }
                        if (text[match.Start] >= '0' && text[match.Start] <= '9')
                            suppressSuggestion = true;
                        if (inArgumentList && text.IndexOf(',') != -1)
                            suppressSuggestion = true;
                        if (!suppressSuggestion)
                            token.Modifiers |= TokenModifiers.Static;
                    }
                    if (highlightReferences)
                        token.Modifiers |= TokenModifiers.Const;

                    bool isDefinedOperator = false;
                    if (conditionalDirective)
                    {
                        try
                        {
                            isDefinedOperator = text.Substring(match.Start, match.GetLength()) == "defined";
                        }
                        catch
                        {
                        }
                    }

                    if (isDefinedOperator)
                        ColorizeKeyword(ref token, text, match);
                    else
                        ColorizeIdentifier(ref token, text, match);
                    break;

                default:
                    ColorizeIdentifier(ref token, text, match);
                    break;
            }

            // A Const token not at column 0 needs a Const marker on the character just before it.
            // That marker is a new one-character token at Start - 1, or, if the last added token
            // already ends at Start - 1, that token gets the flag instead. For example, in "f("
            // the '(' starts at 1, "f" ends at 0, and the "f" token is reused.
            if ((token.Modifiers & TokenModifiers.Const) != 0 && token.Start > 0)
            {
                if (tokens.Count == 0 || tokens[tokens.Count - 1].Length != token.Start - 1)
                {
                    tokens.Add(new Token
                    {
                        Length = token.Start - 1,
                        Start = token.Start - 1,
                        Line = 0,
                        Modifiers = TokenModifiers.Const
                    });
                }
                else
                {
                    // The token is read out of the list, flagged and stored back, so the change
                    // lands in the list.
                    Token previousToken = tokens[tokens.Count - 1];
                    previousToken.Modifiers |= TokenModifiers.Const;
                    tokens[tokens.Count - 1] = previousToken;
                }
            }

            // Without a session, the default ColorizeResult has Kind 0, so no symbol recoloring
            // happens.
            ColorizeResult symbolInfo = session != null ? session.GetSymbolInfo(new SourceCoordinates(line, token.Start)) : default(ColorizeResult);
            if (symbolInfo.Kind != 0)
            {
                ApplySymbolColor(match.Category, ref token, symbolInfo.Kind);
                // Color 16 marks an operator or bracket that has symbol info. A run of the same
                // '<' or '>' is merged into one Operator token, and the matches it now covers are
                // skipped. For example, in "a>>b" the '>' at 1 extends to end at 2, and the match
                // starting at 2 is skipped.
                if (token.Color == 16u && token.Start < text.Length)
                {
                    char bracket = text[token.Start];
                    if (bracket == '<' || bracket == '>')
                    {
                        while (token.Length + 1 < text.Length && text[token.Length + 1] == bracket)
                        {
                            token.Length++;
                            token.Line = (int)CharClassifier.KeywordCategory.Operator << 24;
                        }
                        while (index + 1 < matches.Length && matches[index + 1].Start <= token.Length)
                            index++;
                    }
                }
            }

            // On a line with a diagnostic, every token's color is overridden with 6.
            if (hasDiagnostic)
                token.Color = 6u;
            tokens.Add(token);
        }

        // Packs the category open at the end of the line into the bits from 24 up and the
        // diagnostic flag into bit 0, the layout that GetTokenCategory reads back.
        state = (int)category << 24 | (hasDiagnostic ? 1 : 0);

        bool markTrailing = false;
        // With name suggestions on, text after a final '=' or after the keyword "new" or
        // "override" gets a Static token that runs to the end of the line; for example, the
        // trailing space in "x = " gets one.
        if (suggestNames && matches.Length != 0 && text.Length > matches[matches.Length - 1].End)
        {
            var lastMatch = matches[matches.Length - 1];
            if (lastWasAssignment)
                markTrailing = true;
            else if (lastMatch.Category == CharClassifier.KeywordCategory.Keyword)
            {
                string lastWord = text.Substring(lastMatch.Start, lastMatch.GetLength());
                if (lastWord == "new" || lastWord == "override")
                    markTrailing = true;
            }
        }
        if (markTrailing)
        {
            tokens.Add(new Token
            {
                Start = matches[matches.Length - 1].End,
                Length = text.Length - 1,
                Modifiers = TokenModifiers.Static
            });
        }

        return tokens;
    }

    /// <summary>
    /// Keywords get color 2; control-flow keywords (if, else, for, do, while, switch, case,
    /// default, break, continue) are also flagged Const, so they get a marker token as well.
    /// </summary>
    private static void ColorizeKeyword(ref Token token, string text, CharClassifier.KeywordMatch match)
    {
        token.Kind = TokenKind.Keyword;
        token.Color = 2u;
        try
        {
            string word = text.Substring(match.Start, match.GetLength());
            if (word == "break" || word == "continue" || word == "for" || word == "do" || word == "while" || word == "if" || word == "else" || word == "switch" || word == "case" || word == "default")
                token.Modifiers |= TokenModifiers.Const;
        }
        catch
        {
        }
    }

    /// <summary>
    /// A match starting with a digit gets color 29, and everything else gets color 1; the bounds
    /// check keeps an empty or out-of-range match from throwing.
    /// </summary>
    private static void ColorizeIdentifier(ref Token token, string text, CharClassifier.KeywordMatch match)
    {
        token.Kind = TokenKind.Identifier;
        if (text != null && match.Start >= 0 && match.Start < text.Length && char.IsNumber(text[match.Start]))
            token.Color = 29u;
        else
            token.Color = 1u;
    }

    /// <summary>
    /// Identifiers get a color from 7 to 25 chosen by symbol kind, and operators and brackets get
    /// 16; unlisted symbol kinds and other categories keep the color set earlier.
    /// </summary>
    private void ApplySymbolColor(CharClassifier.KeywordCategory category, ref Token token, SymbolKind kind)
    {
        if (category == CharClassifier.KeywordCategory.Identifier || category == CharClassifier.KeywordCategory.MacroIdentifier)
        {
            switch (kind)
            {
                case SymbolKind.TemplateTypeParameter:
                    token.Color = 7u;
                    break;
                case SymbolKind.EnumValue:
                    token.Color = 8u;
                    break;
                case SymbolKind.Field:
                case SymbolKind.BitField:
                    token.Color = 9u;
                    break;
                case SymbolKind.TemplateParameter:
                    token.Color = 10u;
                    break;
                case SymbolKind.Function:
                    token.Color = 11u;
                    break;
                case SymbolKind.Method:
                    token.Color = 12u;
                    break;
                case SymbolKind.LocalVariable:
                case SymbolKind.ReferenceVariable:
                    token.Color = 13u;
                    break;
                case SymbolKind.Macro:
                    token.Color = 14u;
                    break;
                case SymbolKind.VirtualMethod:
                case SymbolKind.OverrideMethod:
                case SymbolKind.AbstractMethod:
                case SymbolKind.StaticMethod:
                    token.Color = 15u;
                    break;
                case SymbolKind.Namespace:
                    token.Color = 17u;
                    break;
                case SymbolKind.Parameter:
                    token.Color = 18u;
                    break;
                case SymbolKind.GlobalVariable:
                case SymbolKind.ThreadLocalVariable:
                    token.Color = 19u;
                    break;
                case SymbolKind.Constructor:
                case SymbolKind.Destructor:
                    token.Color = 20u;
                    break;
                case SymbolKind.Class:
                case SymbolKind.Struct:
                case SymbolKind.Union:
                case SymbolKind.TypeAlias:
                    token.Color = 21u;
                    break;
                case SymbolKind.StaticVariable:
                case SymbolKind.ExternVariable:
                    token.Color = 22u;
                    break;
                case SymbolKind.Operator:
                    token.Color = 23u;
                    break;
                case SymbolKind.Enum:
                    token.Color = 24u;
                    break;
                case SymbolKind.MemberVariable:
                    token.Color = 25u;
                    break;
            }
        }
        else if (category == CharClassifier.KeywordCategory.Operator || category == CharClassifier.KeywordCategory.Bracket)
        {
            token.Color = 16u;
        }
    }

    /// <summary>
    /// Plain tokenizing with no line number and no argument-list context, so diagnostics are never
    /// looked up.
    /// </summary>
    public IEnumerable<Token> Tokenize(ITokenSource source, string text, ref int state, ISourceFileHandler handler)
    {
        return TokenizeWithState(source, -1, text, ref state, handler, false);
    }
}
