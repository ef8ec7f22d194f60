/*
 * Parses and formats a class-like declaration: keyword, name, an optional ':' inheritance list,
 * then either ';' or a braced body with optional declarators and a terminator. Parse reads these
 * pieces in order, returns null if any sub-parse fails, and throws when neither '{' nor ';'
 * follows. Format first passes the body to BlockStatement.FormatStatements, then formats the name,
 * the declarators and the inheritance list. It sets the spacing before the colon last, using the
 * colon kept as its own token.
 */
using System.Collections.Generic;
using CppEngine.Statements;

public class TypeDeclaration : Statement2
{
    #region Construction

    public TypeDeclaration(
        TokenTypes.Token startToken,
        ExpressionPart typeSpecifier,
        BlockStatement classBody,
        ExpressionPart declarators,
        TokenTypes.Token endToken,
        ExpressionPart inheritanceList,
        TokenTypes.Token colon)
    {
        this.classToken = startToken;
        this.typeSpecifier = typeSpecifier;
        this.body = classBody;
        this.declarators = declarators;
        this.endToken = endToken;
        this.inheritance = inheritanceList;
        this.colon = colon;
    }

    #endregion

    #region Parsing

    internal static TypeDeclaration Parse(StatementReader p)
    {
        TokenTypes.Token classToken = p.CurrentToken;
        // colon stays an unassigned default token when there is no inheritance list, which Format
        // checks with IsAssigned.
        TokenTypes.Token colon = default(TokenTypes.Token);
        ExpressionPart inheritance = null;
        if (!p.Advance())
        {
            return null;
        }

        // read type name
        var name = ExpressionPart.ParseUntil(p, ExpressionPart.StopTokens.Semicolon | ExpressionPart.StopTokens.OpenBrace | ExpressionPart.StopTokens.Colon);
        if (name == null)
            return null;

        // read inheritance list, if any
        if (p.CurrentToken.Text == ":")
        {
            colon = p.CurrentToken;
            if (!p.Advance())
                return null;
            inheritance = ExpressionPart.ParseUntil(p, ExpressionPart.StopTokens.Semicolon | ExpressionPart.StopTokens.OpenBrace);
            if (inheritance == null)
                return null;
        }

        TokenTypes.Token end;
        // A forward declaration such as class C; ends here with no body and no declarators.
        if (p.CurrentToken.Text == ";")
        {
            end = p.CurrentToken;
            p.Advance();
            return new TypeDeclaration(classToken, name, null, null, end, inheritance, colon);
        }

        if (p.CurrentToken.Text != "{")
            throw new ParseException(p.CurrentToken, "Invalid " + classToken.Text + " statement: expected '{' or ';'");

        // read body
        BlockStatement body = BlockStatement.Parse(p);
        if (body == null)
            return null;

        // variables declared together with the type
        ExpressionPart declarators = null;
        // Declarators are read only when something other than ';' follows the body and input
        // remains, e.g. s1, s2 in struct S { } s1, s2;
        if (p.CurrentToken.Text != ";" && !p.IsExhausted)
        {
            declarators = ExpressionPart.ParseUntil(p, ExpressionPart.StopTokens.Semicolon);
            if (declarators == null)
                return null;
        }

        end = p.CurrentToken;
        p.Advance();

        return new TypeDeclaration(classToken, name, body, declarators, end, inheritance, colon);
    }

    #endregion

    #region Interface

    public override TokenTypes.Token KeywordToken { get { return classToken; } }

    public override TokenTypes.Token EndToken { get { return endToken; } }

    /// <summary>
    /// A declaration without a body yields no children.
    /// </summary>
    public override IEnumerable<Statement2> GetChildren()
    {
        if(body != null)
            yield return body;
    }

    public override void Format(StatementFormattingSettings s, int indentation, IWatchEditor w)
    {
        base.Format(s, indentation, w);

        if (body != null)
        {
            bool isFn = w.Layout == StepKind3.Out;
            // Layout StepKind3.Out selects NewTypes instead of Types as the braces' NewLineMode.
            body.FormatStatements(s, indentation, w, isFn ? s.NewLines.NewTypes : s.NewLines.Types, s.Indentation.IndentBlockContents ? 1 : 0);
        }
        if (typeSpecifier != null)
            typeSpecifier.Format(this, null, s, indentation, w);
        if (declarators != null)
            declarators.Format(this, null, s, indentation, w);
        if (inheritance != null)
        {
            // handle multiline inheritance lists
            bool nlInheritance = false;
            // The comma-separated path applies only to an ExpressionSequence whose last token is
            // on a different line from the keyword; it uses one extra level, and the list's first
            // token gets SetIndex at that level when FormatCommaSeparated returns true.
            if (s.NewLines.MultilineInheritanceLists)
            {
                ExpressionSequence list = inheritance as ExpressionSequence;
                if (list != null &&
                    !ReferenceEquals(classToken.Line, inheritance.LastToken.Line))
                {
                    nlInheritance = list.FormatCommaSeparated(this, null, s, indentation + 1, w);
                    if (nlInheritance)
                    {
                        w.SetIndex(inheritance.FirstToken, indentation + 1);
                    }
                }
            }
            // If that path is not taken or FormatCommaSeparated returns false, the list is
            // formatted normally at the declaration's indentation.
            if (!nlInheritance)
                inheritance.Format(this, null, s, indentation, w);
        }

        // Spacing is set only for a colon that exists and does not start a line;
        // BeforeInheritanceColon chooses a space or an empty string for SetName.
        if (colon.IsAssigned && !colon.NewLineBefore)
        {
            w.SetName(colon, s.Spacing.BeforeInheritanceColon ? " " : "");
        }
    }

    #endregion

    private TokenTypes.Token classToken;
    private ExpressionPart typeSpecifier;
    private BlockStatement body;
    private ExpressionPart declarators;
    private TokenTypes.Token endToken;
    private ExpressionPart inheritance;
    private TokenTypes.Token colon;
}
