/*
 * Parses a statement that starts with an expression and picks its statement class from what
 * ParseUntil returns and the token after it. An EmptyExpression becomes a LoopStatement, a
 * GenericNode a LabelStatement and a PairNode an AccessSpecifierStatement. An expression followed
 * by '{' becomes a FunctionDefinition; one ended by ';', 'else', '}' or the end of input stays an
 * ExpressionStatement. The protected declarator, terminator and following fields are shared with
 * those subclasses, and Format uses terminator and following to set the spacing around ';'.
 */
using System.Linq;
using System.Collections.Generic;
using CppEngine.Statements;
using Token = TokenTypes.Token;

public class ExpressionStatement : Statement2
{
    #region Construction

    public ExpressionStatement(ExpressionPart declarator, Token endToken, Token nextToken)
    {
        this.declarator = declarator;
        this.terminator = endToken;
        this.following = nextToken;
    }

    #endregion

    #region Parsing

    internal static ExpressionStatement Parse(StatementReader p)
    {
        // The flags let the expression stop at ';', at an access label, or at an unnested '{'.
        ExpressionPart declarator = ExpressionPart.ParseUntil(p, ExpressionPart.StopTokens.Semicolon | ExpressionPart.StopTokens.AccessLabelAllowed | ExpressionPart.StopTokens.UnnestedOpenBrace);
        if (declarator == null)
            return null;

        if (declarator is EmptyExpression)
        {
            Token statementEnd = p.CurrentToken;
            p.Advance();
            // The next token is kept only after a real ';' that does not end the input, so Format
            // can space a statement that follows on the same line.
            Token next = (statementEnd.Text == ";" && !p.IsExhausted) ? p.CurrentToken : default(Token);
            return new LoopStatement(declarator as EmptyExpression, statementEnd, next);
        }

        if (declarator is GenericNode)
            return new LabelStatement(declarator as GenericNode);

        if (declarator is PairNode)
            return new AccessSpecifierStatement(declarator as PairNode);

        if (p.CurrentToken.Text == ";" || p.CurrentToken.Text == "else")
        {
            // Before "else" there is no ";", so the expression's last token becomes the terminator
            // and the "else" is left for the enclosing statement.
            Token statementEnd = (p.CurrentToken.Text == ";" ? p.CurrentToken : declarator.LastToken);
            if (p.CurrentToken.Text == ";")
                p.Advance();
            // Example: for 'a = 1; b = 2;' the first ';' is the terminator and 'b' is the
            // following token.
            return new ExpressionStatement(declarator, statementEnd, p.IsExhausted ? default(Token) : p.CurrentToken);
        }

        if (p.CurrentToken.Text == "{")
        {
            BlockStatement del = BlockStatement.Parse(p);
            if (del == null)
                return null;
            // group constructor initializer lists that follow a colon
            if (declarator is ExpressionSequence)
            {
                bool hasColon = false;
                foreach (var part in (declarator as ExpressionSequence).Parts)
                {
                    if (part is OperatorNode && part.FirstToken.Text == ":")
                    {
                        hasColon = true;
                        break;
                    }
                }
                if (hasColon)
                {
                    List<FormattingNode> parts = new List<FormattingNode>((declarator as ExpressionSequence).Parts);
                    if (ConstructorInitializerNode.TryGroupInitializers(parts))
                    {
                        declarator = new ExpressionSequence(parts.ToArray());
                    }
                }
            }
            return new FunctionDefinition(declarator, del);
        }
        else if (p.CurrentToken.Text == "}" || p.IsExhausted)
        {
            // Before '}' or at the end of input there is no ';', so the expression's last token
            // ends the statement and there is no following token.
            return new ExpressionStatement(declarator, declarator.LastToken, default(Token));
        }
        // Any other token fails the parse: the reader's depth is incremented and null is returned.
        p.IncrementDepth();
        return null;
    }

    #endregion

    #region Interface

    public override Token StartToken
    {
        get
        {
            if (declarator != null)
                return declarator.FirstToken;
            return default(Token);
        }
    }

    public override Token EndToken { get { return terminator; } }

    public override IEnumerable<Statement2> GetChildren()
    {
        yield break;
    }

    #endregion

    public override void Format(StatementFormattingSettings s, int indentation, IWatchEditor w)
    {
        base.Format(s, indentation, w);
        if (declarator != null)
            declarator.Format(this, null, s, indentation, w);
        // Spacing is set only when the terminator is a real ';', not the last token Parse used in
        // its place.
        if (terminator.Text == ";")
        {
            // A ';' that already starts a line is left alone even when RemoveBeforeSemicolons is
            // set.
            if (!terminator.NewLineBefore && s.Spacing.RemoveBeforeSemicolons)
                w.SetName(terminator, "");

            // separate the next statement on the same line by a space
            if (s.Spacing.AfterSemicolons)
            {
                // following is used only if it is assigned and sits on the same line object as the
                // ';'.
                if (following.IsAssigned && ReferenceEquals(following.Line, terminator.Line))
                    w.SetName(following, " ");
            }
        }
    }

    /// <summary>
    /// True whenever the terminator is not ';', e.g. for a FunctionDefinition, whose terminator is
    /// its header's last token.
    /// </summary>
    public bool HasBody { get { return terminator.Text != ";"; } }

    protected ExpressionPart declarator;
    protected Token terminator;
    protected Token following;
}
