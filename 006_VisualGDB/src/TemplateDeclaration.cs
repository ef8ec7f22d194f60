/*
 * Parses and formats a template declaration: the 'template' keyword, an optional <...> argument
 * list and the statement it applies to. That statement comes from a recursive ParseStatement call
 * and is the only child. Format indents it one more level when it starts on a different line from
 * the keyword, then formats the argument list.
 */
using System.Collections.Generic;
using CppEngine.Statements;

public class TemplateDeclaration : Statement2
{
    public TemplateDeclaration(TokenTypes.Token startToken, BracketNode arglist, Statement2 statement)
    {
        this.templateToken = startToken;
        this.Statement = statement;
        this.TemplateArgs = arglist;
    }

    public override TokenTypes.Token KeywordToken
    {
        get
        {
            return templateToken;
        }
    }
    public override TokenTypes.Token EndToken
    {
        get
        {
            return Statement.EndToken;
        }
    }

    public override IEnumerable<Statement2> GetChildren()
    {
        yield return Statement;
    }

    internal static Statement2 Parse(StatementReader p)
    {
        // When the reader is not IsTracing, the tokens are parsed as an ordinary expression
        // statement, so this returns Statement2 rather than TemplateDeclaration.
        if (!p.IsTracing)
        {
            return ExpressionStatement.Parse(p);
        }
        else if (p.CurrentToken.Text != "template")
            throw new ParseException(p.CurrentToken, "Expected a 'template' keyword");

        TokenTypes.Token t = p.CurrentToken;
        if (!p.Advance())
        {
            return null;
        }

        BracketNode argsList = null;
        // Without '<' the argument list stays null and the inner statement follows the keyword
        // directly.
        if (p.CurrentToken.Text == "<")
        {
            argsList = BracketNode.Parse(p, DeclarationContext.Template);
            if (argsList == null)
                return null;
        }
        Statement2 stat = p.ParseStatement();
        if (stat == null)
            return null;
        return new TemplateDeclaration(t, argsList, stat);
    }

    public override void Format(StatementFormattingSettings s, int indentation, IWatchEditor w)
    {
        base.Format(s, indentation, w);
        if (Statement != null)
        {
            // Example: 'template <class T>' on one line and the class on the next turns
            // indentation 0 into 1 unless DoNotIndentTemplateContents is set; the argument list
            // below is formatted at that raised value too.
            if (!ReferenceEquals(Statement.StartToken.Line, templateToken.Line) && !s.Indentation.DoNotIndentTemplateContents)
                indentation++;
            Statement.Format(s, indentation, w);
        }
        if (TemplateArgs != null)
            TemplateArgs.Format(this, null, s, indentation, w);
    }

    private TokenTypes.Token templateToken;
    private BracketNode TemplateArgs;
    private Statement2 Statement;
}
