/*
 * An empty statement: a lone terminator holding an EmptyExpression, so its start and end are both
 * that token. Format applies the plain empty-statement rule, while the public FormatBody with
 * isLoopBody true lets a caller format it as an empty loop body under BeforeEmptyLoopBodies.
 */
using CppEngine.Statements;
using Token = TokenTypes.Token;

public class LoopStatement : ExpressionStatement
{
    public LoopStatement(EmptyExpression declarator, Token endToken, Token nextToken)
        : base(declarator, endToken, nextToken)
    {
    }

    public override Token StartToken
    {
        get
        {
            return EndToken;
        }
    }

    public override void Format(StatementFormattingSettings s, int indentation, IWatchEditor w)
    {
        FormatBody(s, indentation, w, false);
    }

    public void FormatBody(StatementFormattingSettings s, int indentation, IWatchEditor w, bool isLoopBody)
    {
        if (isLoopBody)
        {
            // Space and Newline place the terminator and return at once; any other value falls
            // back to the ExpressionStatement formatting.
            switch (s.NewLines.BeforeEmptyLoopBodies)
            {
                case StatementFormattingSettings.SpaceOrNewLine.Space:
                    w.SetName(EndToken, " ");
                    return;
                case StatementFormattingSettings.SpaceOrNewLine.Newline:
                    w.SetIndex(EndToken, indentation);
                    return;
                default:
                    base.Format(s, indentation, w);
                    return;
            }
        }
        // With BeforeEmptyStatements the terminator gets SetIndex at the current indentation and
        // the base formatting is skipped.
        if (s.NewLines.BeforeEmptyStatements)
        {
            w.SetIndex(EndToken, indentation);
            return;
        }
        base.Format(s, indentation, w);
    }
}
