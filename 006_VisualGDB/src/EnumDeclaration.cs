/*
 * Parses an enum declaration of the form enum [class] name [{ enumerators }] [declarators] ; and
 * formats it. Parse reads these parts in order and returns null as soon as one fails. The
 * enumerator list is kept as a BraceInitializer rather than a BlockStatement, so the declaration
 * reports no child statements. Format passes that list to FormatItems with the EnumValueAlignment
 * setting.
 */
using System.Collections.Generic;
using CppEngine.Statements;
using Token = TokenTypes.Token;

public class EnumDeclaration : Statement2
{
    public EnumDeclaration(Token enumToken, ExpressionPart name, BraceInitializer body, ExpressionPart declarators, Token end)
    {
        this.enumToken = enumToken;
        this.name = name;
        this.body = body;
        this.declarators = declarators;
        this.end = end;
    }

    public override Token KeywordToken
    {
        get
        {
            return enumToken;
        }
    }
    public override Token EndToken
    {
        get
        {
            return end;
        }
    }

    public override IEnumerable<Statement2> GetChildren()
    {
        yield break;
    }

    internal static EnumDeclaration Parse(StatementReader p)
    {
        Token enumToken = p.CurrentToken;
        if (!p.Advance())
        {
            return null;
        }

        // A 'class' after 'enum' is skipped, except while the reader IsRecovering, when it is read
        // as part of the name expression.
        if (p.CurrentToken.Text == "class" && !p.IsRecovering)
        {
            if (!p.Advance())
                return null;
        }

        // read type name
        var name = ExpressionPart.ParseUntil(p, ExpressionPart.StopTokens.Semicolon | ExpressionPart.StopTokens.OpenBrace);
        if (name == null)
            return null;

        // read the enumerator list, if any
        BraceInitializer body = null;
        if (p.CurrentToken.Text == "{")
        {
            body = BraceInitializer.ParseBraceInitializer(default(Token), p);
            if (body == null)
                return null;
        }

        // variables declared together with the type
        ExpressionPart declarators = null;
        // Anything other than ';' after the name or body is read as declarators, e.g. the e1, e2
        // in enum E { A } e1, e2;
        if (p.CurrentToken.Text != ";")
        {
            declarators = ExpressionPart.ParseUntil(p, ExpressionPart.StopTokens.Semicolon);
            if (declarators == null)
                return null;
        }

        // end is the token that stopped the declarator parse, normally ';'.
        Token end = p.CurrentToken;
        p.Advance();

        return new EnumDeclaration(enumToken, name, body, declarators, end);
    }

    public override void Format(StatementFormattingSettings s, int indentation, IWatchEditor w)
    {
        base.Format(s, indentation, w);
        if (body != null)
        {
            // Layout StepKind3.Out selects NewTypes instead of Types as the NewLineMode.
            StatementFormattingSettings.NewLineMode nlMode = (w.Layout == StepKind3.Out ? s.NewLines.NewTypes : s.NewLines.Types);
            body.FormatItems(this, s, null, indentation, w, s.Spacing.EnumValueAlignment, nlMode);
        }
        if (declarators != null)
            declarators.Format(this, null, s, indentation, w);
    }

    private Token enumToken;
    private ExpressionPart name;
    private BraceInitializer body;
    private ExpressionPart declarators;
    private Token end;
}
