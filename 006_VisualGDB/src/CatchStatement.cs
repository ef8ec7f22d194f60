/*
 * Parses and formats a catch clause: the 'catch' keyword, an optional parenthesized expression and
 * a required braced block. Parse must start on 'catch' and returns null as soon as any part fails.
 * Format places the keyword, sets control-block spacing around the parenthesized part, then passes
 * the block to BlockStatement.FormatStatements.
 */
using System.Collections.Generic;
using CppEngine.Statements;
using Token = TokenTypes.Token;

public class CatchStatement : Statement2
{
    public CatchStatement(Token tryToken, ExpressionPart exDeclarator, BlockStatement catchBlock)
    {
        this.openingToken = tryToken;
        this.declarator = exDeclarator;
        this.block = catchBlock;
    }

    public static CatchStatement Parse(StatementReader p)
    {
        if (p.CurrentToken.Text != "catch")
            throw new ParseException(p.CurrentToken, "Invalid 'catch' statement");

        Token t = p.CurrentToken;
        if (!p.Advance())
        {
            return null;
        }
        ExpressionPart condition = null;

        if (p.CurrentToken.Text == "(")
        {
            // The expression stops at ';' or '{', so BlockStatement.Parse below starts on the
            // brace.
            condition = ExpressionPart.ParseUntil(p, ExpressionPart.StopTokens.Semicolon | ExpressionPart.StopTokens.OpenBrace);
            if (condition == null)
                return null;
        }
        BlockStatement tryBlock = BlockStatement.Parse(p);
        if (tryBlock == null)
            return null;

        return new CatchStatement(t, condition, tryBlock);
    }

    public override Token StartToken { get { return openingToken; } }
    public override Token EndToken { get { return block.EndToken; } }

    /// <summary>
    /// Only the block is a child; the parenthesized expression is formatted directly by Format.
    /// </summary>
    public override IEnumerable<Statement2> GetChildren()
    {
        yield return block;
    }

    public override void Format(StatementFormattingSettings s, int indentation, IWatchEditor w)
    {
        // With NewLines.Catch the keyword gets SetIndex at the current indentation; otherwise it
        // gets SetName with a single space.
        if (s.NewLines.Catch)
        {
            w.SetIndex(StartToken, indentation);
        }
        else
        {
            w.SetName(StartToken, " ");
        }
        if (declarator != null)
        {
            w.SetName(declarator.FirstToken, s.Spacing.AfterControlBlockKeyword ? " " : "");
            w.SetType(declarator.FirstToken, s.Spacing.WithinControlBlock ? " " : "");
            w.SetName(declarator.LastToken, s.Spacing.WithinControlBlock ? " " : "");
            declarator.Format(this, null, s, indentation, w);
        }

        bool isTemplateSpec = w.Layout == StepKind3.Out;
        // Layout StepKind3.Out selects NewControlBlocks instead of ControlBlocks as the braces'
        // NewLineMode.
        block.FormatStatements(s, indentation, w, isTemplateSpec ? s.NewLines.NewControlBlocks : s.NewLines.ControlBlocks, (s.Indentation.IndentBlockContents ? 1 : 0));
    }

    private Token openingToken;
    private ExpressionPart declarator;
    private BlockStatement block;
}
