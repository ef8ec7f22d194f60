/*
 * A header expression followed by a braced body, as built by ExpressionStatement.Parse. The
 * header's last token becomes the inherited terminator, while EndToken comes from the body when
 * there is one.
 */
using System.Collections.Generic;
using CppEngine.Statements;
using Token = TokenTypes.Token;

public class FunctionDefinition : ExpressionStatement
{
    public FunctionDefinition(ExpressionPart header, BlockStatement body)
        : base(header, header.LastToken, default(Token))
    {
        this.block = body;
    }

    public override Token EndToken
    {
        get
        {
            if (block == null)
                return base.EndToken;
            return block.EndToken;
        }
    }

    public override IEnumerable<Statement2> GetChildren()
    {
        yield return block;
    }

    public override void Format(StatementFormattingSettings s, int indentation, IWatchEditor w)
    {
        base.Format(s, indentation, w);
        if (block != null)
        {
            bool insideFunction = w.Layout == StepKind3.Out;
            int blockIndent = s.Indentation.IndentBlockContents ? 1 : 0;
            // When the header's last token is 'extern', IndentExternBlockContents replaces
            // IndentBlockContents for the body's extra indent.
            if (terminator.Text == "extern")
                blockIndent = s.Indentation.IndentExternBlockContents ? 1 : 0;
            // Layout StepKind3.Out selects NewFunctions instead of Functions as the braces'
            // NewLineMode.
            block.FormatStatements(s, indentation, w, insideFunction ? s.NewLines.NewFunctions : s.NewLines.Functions, blockIndent);
        }
    }

    private BlockStatement block;
}
