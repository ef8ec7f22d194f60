/*
 * Walks a token stream and turns it into formatting statements, choosing a parser from the kind
 * and text of each statement's first token. Tokens come from one enumerator, which can skip kind
 * Done2 tokens and stop at an end line and column. A queue lets code scan ahead through
 * EnumerateTokens and then resume from the same position, because CurrentToken and Advance read
 * the queue before the enumerator. Parsers receive the reader itself and call back into Advance,
 * CurrentToken and ParseDeclaration. FlowKeywordCollector objects stack on the reader so nested
 * constructs can claim break, continue, case and default keywords; they must be disposed in
 * reverse order of creation.
 */
using System;
using System.Collections.Generic;
using CppEngine.Statements;

public class StatementReader : IDisposable
{
    private IEnumerator<TokenTypes.Token> tokens;
    private bool hasCurrent;
    private int depth;
    public bool IsEnabled;
    public bool IsOpen;
    private TokenObserver tokenObserver;
    private readonly StatementFormattingSettings settings;
    private readonly int endLine;
    private readonly int endColumn;
    private readonly bool skipIgnorableTokens;
    /// <summary>
    /// Tokens already pulled from the enumerator but not yet consumed, with the current token at
    /// its head; while the source is not exhausted, tokens.Current follows them as the next pending
    /// token.
    /// </summary>
    private Queue<TokenTypes.Token> lookahead = new Queue<TokenTypes.Token>();
    /// <summary>
    /// Set only by EnumerateTokens when the enumerator runs out during a look-ahead; from then on
    /// tokens.Current is not used, and Advance ends the stream once the queue drains.
    /// </summary>
    private bool sourceExhausted;
    /// <summary>
    /// Active collectors, innermost on top; each collector pushes itself in its constructor and
    /// pops in Dispose.
    /// </summary>
    private Stack<FlowKeywordCollector> flowCollectors = new Stack<FlowKeywordCollector>();
    public bool IsTracing = true;

    /// <summary>
    /// Positions the reader on the first accepted token immediately. hasCurrent starts true only so
    /// Advance will fetch, so an empty source, or one whose first token lies past the end position,
    /// makes IsExhausted true right away. Passing -1 for endLine or endColumn turns the end check
    /// off.
    /// </summary>
    public StatementReader(IEnumerable<TokenTypes.Token> tokens, bool skipIgnorableTokens, StatementFormattingSettings settings, TokenObserver observer = null, int endLine = -1, int endColumn = -1)
    {
        this.tokens = tokens.GetEnumerator();
        tokenObserver = observer;
        this.settings = settings;
        this.endLine = endLine;
        this.endColumn = endColumn;
        this.skipIgnorableTokens = skipIgnorableTokens;
        hasCurrent = true;
        Advance();
    }

    /// <summary>
    /// The queue head wins because, after a look-ahead, the enumerator stands beyond tokens that
    /// are still to be consumed.
    /// </summary>
    internal TokenTypes.Token CurrentToken
    {
        get
        {
            if (lookahead.Count <= 0)
                return tokens.Current;
            return lookahead.Peek();
        }
    }

    internal bool IsExhausted
    {
        get { return !hasCurrent; }
    }

    /// <summary>
    /// Returns false once exhausted and stays false, because hasCurrent is never set back to true.
    /// Queued tokens are consumed first without touching the enumerator.
    /// </summary>
    public bool Advance()
    {
        if (!hasCurrent)
            return false;
        // With queued tokens, consuming one is just a dequeue, since the enumerator already stands
        // on the next pending token; if the source ran dry during the look-ahead, draining the
        // queue ends the stream.
        if (lookahead.Count > 0)
        {
            lookahead.Dequeue();
            if (lookahead.Count == 0 && sourceExhausted)
                return hasCurrent = false;
            return true;
        }
        return hasCurrent = FetchNext();
    }

    private bool FetchNext()
    {
        bool moved;
        do
        {
            moved = tokens.MoveNext();
        } while (skipIgnorableTokens && moved && tokens.Current.g.f == Lexer.TokenKind.Done2);

        if (moved && endLine != -1 && endColumn != -1 && tokens.Current.h != null)
        {
            if (tokens.Current.h.Number > endLine)
                moved = false;
            else if (tokens.Current.h.Number == endLine && tokens.Current.g.g > endColumn)
                moved = false;
        }

        if (tokenObserver != null && moved)
            tokenObserver(tokens.Current);
        return moved;
    }

    /// <summary>
    /// Disposes only the enumerator; registered collectors are left as they are.
    /// </summary>
    public void Dispose()
    {
        tokens?.Dispose();
    }

    /// <summary>
    /// Scans ahead lazily without moving the reader. Queued tokens are yielded first from a
    /// snapshot, because the loop below enqueues and a Queue changed during its own enumeration
    /// would throw. Each token the enumerator moves past is queued before the next is fetched. If a
    /// caller stops early, the last yielded token stays as tokens.Current outside the queue, where
    /// CurrentToken finds it once the queue drains. Reaching the end of the source sets
    /// sourceExhausted, so later calls yield only the queue.
    /// </summary>
    public IEnumerable<TokenTypes.Token> EnumerateTokens()
    {
        foreach (TokenTypes.Token queued in lookahead.ToArray())
            yield return queued;

        if (!hasCurrent || sourceExhausted)
            yield break;

        while (true)
        {
            lookahead.Enqueue(tokens.Current);
            if (!FetchNext())
            {
                sourceExhausted = true;
                yield break;
            }
            yield return tokens.Current;
        }
    }

    /// <summary>
    /// Stops at the first null from ParseStatement: when the reader is exhausted, or when a
    /// dispatched parser such as FlowKeyword.ParseJump returns null, which can end the sequence
    /// before the tokens run out.
    /// </summary>
    public IEnumerable<Statement2> EnumerateStatements()
    {
        while (true)
        {
            Statement2 statement = ParseStatement();
            if (statement == null)
                yield break;
            yield return statement;
        }
    }

    /// <summary>
    /// Picks a parser from the current token without consuming it; the chosen parser reads the
    /// statement's tokens through this reader. A kind k token other than '{', or a kind b or i word
    /// that is not a listed keyword, falls through to an expression statement.
    /// </summary>
    public Statement2 ParseStatement()
    {
        if (!hasCurrent)
            return null;

        TokenTypes.Token token = CurrentToken;
        switch (token.g.f)
        {
            case Lexer.TokenKind.k:
                if (token.e == "{")
                    return BlockStatement.Parse(this);
                break;
            case Lexer.TokenKind.b:
            case Lexer.TokenKind.i:
                switch (token.e)
                {
                    case "for":
                    case "while":
                        return LoopParser.Parse(this);
                    case "do":
                        return DoWhileParser.Parse(this);
                    case "switch":
                        return SwitchParser.Parse(this);
                    case "if":
                        return IfElseChain.ParseIfElse(this);
                    case "break":
                    case "continue":
                    case "default":
                    case "case":
                        FlowKeyword keyword = FlowKeyword.ParseJump(this);
                        if (keyword == null)
                            return null;
                        // A Stack enumerates from the top, so the innermost collector whose flags
                        // match claims the keyword; an unclaimed keyword only increments depth.
                        // Either way the keyword is returned as the statement.
                        bool collected = false;
                        foreach (FlowKeywordCollector collector in flowCollectors)
                        {
                            if (collector.TryCollect(keyword))
                            {
                                collected = true;
                                break;
                            }
                        }
                        if (!collected)
                            NoteFlowKeyword(keyword);
                        return keyword;
                    case "class":
                    case "struct":
                    case "union":
                        // With the flag off, as in Default, the type parser runs without any
                        // look-ahead.
                        if (settings.Indentation.DetectAdvancedCornerCases && LooksLikeFunctionDeclaration())
                            return ExpressionStatement.Parse(this);
                        return TypeDeclaration.Parse(this);
                    case "typedef":
                        return TypedefDeclaration.Parse(this);
                    case "enum":
                        if (settings.Indentation.DetectAdvancedCornerCases && LooksLikeFunctionDeclaration())
                            return ExpressionStatement.Parse(this);
                        return EnumDeclaration.Parse(this);
                    case "namespace":
                        return NamespaceDeclaration.Parse(this);
                    case "try":
                        return TryParser.Parse(this);
                    case "template":
                        return TemplateDeclaration.Parse(this);
                    case "throw":
                    case "return":
                        return JumpStatement.ParseJump(this);
                }
                break;
            // When skipIgnorableTokens is set, FetchNext never lets a Done2 token through, so this
            // case is reached only with skipping off.
            case Lexer.TokenKind.Done2:
                return TokenSequence.Parse(this);
        }

        return ExpressionStatement.Parse(this);
    }

    /// <summary>
    /// Scans through EnumerateTokens, so the reader stays on the keyword and the scanned tokens
    /// stay queued for the parser chosen next. The first '(' seen before any '{' or ':' gives true:
    /// struct S * f ( ... is treated as a function, while struct S : B { gives false at ':'.
    /// Running out of tokens gives false.
    /// </summary>
    private bool LooksLikeFunctionDeclaration()
    {
        foreach (TokenTypes.Token token in EnumerateTokens())
        {
            if (token.e == "{" || token.e == ":")
                return false;
            if (token.e == "(")
                return true;
        }
        return false;
    }

    private void NoteFlowKeyword(FlowKeyword keyword)
    {
        IncrementDepth();
    }

    internal void NoteToken(TokenTypes.Token token)
    {
        IncrementDepth();
    }

    internal void IncrementDepth()
    {
        depth++;
    }

    /// <summary>
    /// The collector registers itself while being constructed, so it is active from this call until
    /// disposed, e.g. at the end of a using block.
    /// </summary>
    internal FlowKeywordCollector CreateFlowCollector(FlowFlags flags)
    {
        return new FlowKeywordCollector(this, flags);
    }

    /// <summary>
    /// Always false; no state backs it.
    /// </summary>
    public bool IsRecovering
    {
        get { return false; }
    }

    internal void NoteUnknownToken()
    {
        IncrementDepth();
    }

    /// <summary>
    /// Reads one declaration element starting at the current token and returns a node for it. It
    /// returns null when already exhausted. It also returns null without advancing for a kind k
    /// token that is not an angle bracket, '{' or an opening bracket, so a caller that retries on
    /// null sees the same token again.
    /// </summary>
    public FormattingNode ParseDeclaration(bool allowLabels, DeclarationContext context)
    {
        if (IsExhausted)
            return null;

        TokenTypes.Token first = CurrentToken;
        // For 'operator': in operator += the following tokens of kind o, or angle brackets, go
        // into parts. In operator() and operator[] only the opening bracket is kept, after
        // checking that the closing one follows directly; otherwise ParseException is thrown.
        // Anything else, such as operator int, leaves parts empty.
        if (CurrentToken.e == "operator")
        {
            List<TokenTypes.Token> parts = new List<TokenTypes.Token>();
            if (!Advance())
                return null;

            bool isOperator = CurrentToken.g.f == Lexer.TokenKind.o || (CurrentToken.g.f == Lexer.TokenKind.k && Lexer.IsAngleBracket(CurrentToken.e[0]));
            if (isOperator)
            {
                while (!IsExhausted && (CurrentToken.g.f == Lexer.TokenKind.o || (CurrentToken.g.f == Lexer.TokenKind.k && Lexer.IsAngleBracket(CurrentToken.e[0]))))
                {
                    parts.Add(CurrentToken);
                    Advance();
                }
            }
            else if (CurrentToken.e == "(" || CurrentToken.e == "[")
            {
                parts.Add(CurrentToken);
                if (!Advance())
                    return null;
                if (CurrentToken.e != ")" && CurrentToken.e != "]")
                    throw new ParseException(CurrentToken, "Unexpected brackets after 'operator'");
                if (!Advance())
                    return null;
            }

            // 'operator' has already been consumed here, so it is wrapped alone and the following
            // token stays current.
            if (parts.Count == 0)
            {
                IncrementDepth();
                return new TokenNode(first);
            }

            // The token after the name is passed along, or a default token when the stream ended
            // right after the name.
            TokenTypes.Token next;
            if (!IsExhausted)
                next = CurrentToken;
            else
                next = default(TokenTypes.Token);
            return new FunctionNameNode(first, parts.ToArray(), next);
        }

        if (CurrentToken.g.f == Lexer.TokenKind.b || CurrentToken.g.f == Lexer.TokenKind.i || CurrentToken.g.f == Lexer.TokenKind.l)
        {
            FormattingNode node;
            if (CurrentToken.g.f == Lexer.TokenKind.l)
                node = new PlainNode(first);
            else
                node = new OperandNode(first);

            if (!Advance())
                return node;

            TokenTypes.Token following = CurrentToken;
            // With allowLabels, a word followed by ':' is a label: public, protected and private
            // give a PairNode, any other word a GenericNode, and the colon is consumed in both
            // cases, e.g. "public :" gives PairNode(public, :).
            if (allowLabels && CurrentToken.e == ":")
            {
                string text = first.e;
                if (text == "protected" || text == "public" || text == "private")
                {
                    Advance();
                    return new PairNode(first, following);
                }
                Advance();
                return new GenericNode(first, following);
            }

            // A following opening bracket, as judged for this context, makes the word the head of
            // a postfix chain; otherwise the word stands alone, and the following token stays
            // current.
            if (BracketNode.IsOpening(following.e, context))
                return PostfixChainNode.ParseChain(this, node);
            return node;
        }

        if (CurrentToken.g.f == Lexer.TokenKind.k && !Lexer.IsAngleBracket(CurrentToken.e[0]))
        {
            if (CurrentToken.e == "{")
                return BraceInitializer.ParseBraceInitializer(default(TokenTypes.Token), this);

            if (CurrentToken.e.Length > 0 && Lexer.IsOpenBracket(CurrentToken.e[0]))
            {
                BracketNode bracket = BracketNode.Parse(this, context);
                // The chain continues only when another kind k token follows that Lexer.i rejects;
                // a null bracket result is returned unchanged.
                if (IsExhausted || CurrentToken.g.f != Lexer.TokenKind.k || Lexer.i(CurrentToken.e[0]) || bracket == null)
                    return bracket;
                return PostfixChainNode.ParseChain(this, bracket);
            }

            IncrementDepth();
            return null;
        }

        // '<' is parsed as a bracket only in a template context; elsewhere it is left to the
        // checks below.
        if (CurrentToken.g.f == Lexer.TokenKind.k && CurrentToken.e[0] == '<' && context == DeclarationContext.Template)
        {
            BracketNode bracket = BracketNode.Parse(this, context);
            if (IsExhausted || CurrentToken.g.f != Lexer.TokenKind.k || Lexer.i(CurrentToken.e[0]) || bracket == null)
                return bracket;
            return PostfixChainNode.ParseChain(this, bracket);
        }

        if (CurrentToken.g.f == Lexer.TokenKind.o || (CurrentToken.g.f == Lexer.TokenKind.k && Lexer.i(CurrentToken.e[0])))
        {
            Advance();
            // '=' directly followed by '{' becomes a brace initializer that keeps the '=' token,
            // as in = { 1, 2 }.
            if (first.e == "=" && !IsExhausted && CurrentToken.e == "{")
                return BraceInitializer.ParseBraceInitializer(first, this);
            return new OperatorNode(first);
        }

        // Kind d tokens become plain nodes.
        if (CurrentToken.g.f == Lexer.TokenKind.l || CurrentToken.g.f == Lexer.TokenKind.d)
        {
            Advance();
            return new PlainNode(first);
        }

        // Any other token is consumed and wrapped, so parsing always moves past it.
        NoteUnknownToken();
        Advance();
        return new TokenNode(first);
    }

    /// <summary>
    /// Gathers the flow keywords that ParseStatement meets while this is the innermost collector
    /// with matching flags. Dispose throws unless this collector is on top of the reader's stack,
    /// so nested collectors must be disposed innermost first.
    /// </summary>
    internal class FlowKeywordCollector : IDisposable
    {
        private readonly List<FlowKeyword> keywords;
        private readonly FlowFlags flags;
        private readonly StatementReader reader;

        internal FlowKeywordCollector(StatementReader reader, FlowFlags flags)
        {
            keywords = new List<FlowKeyword>();
            this.flags = flags;
            this.reader = reader;
            reader.flowCollectors.Push(this);
        }

        /// <summary>
        /// Returns a new array on each read, so later collection does not change an array already
        /// handed out.
        /// </summary>
        public FlowKeyword[] CollectedKeywords
        {
            get { return keywords.ToArray(); }
        }

        public void Dispose()
        {
            if (reader.flowCollectors.Peek() != this)
                throw new Exception("Invalid order of FlowKeywordCollector invocation");
            reader.flowCollectors.Pop();
        }

        /// <summary>
        /// Claims a keyword when flags and keyword.Kind share at least one bit; with flags 0
        /// nothing is collected, and ParseStatement tries the next collector down.
        /// </summary>
        internal bool TryCollect(FlowKeyword keyword)
        {
            if ((flags & keyword.Kind) == 0)
                return false;
            keywords.Add(keyword);
            return true;
        }
    }

    /// <summary>
    /// Called from FetchNext for each token accepted from the source.
    /// </summary>
    public delegate void TokenObserver(TokenTypes.Token token);
}
