using System.Collections.Generic;
using CppEngine.Statements;

/// <summary>
/// Describes a statement such as 'throw exception;'
/// </summary>
public class JumpStatement : Statement2
{
    public readonly TokenTypes.Token Keyword;
    public readonly ExpressionPart Expression;
    public readonly TokenTypes.Token Terminator;

    public JumpStatement( TokenTypes.Token token, ExpressionPart expression, TokenTypes.Token terminator )
    {
        Keyword = token;
        Expression = expression;
        Terminator = terminator;
    }

    /// <summary>
    /// Parse a jump statement
    /// </summary>
    internal static JumpStatement ParseJump( StatementReader parser )
    {
        TokenTypes.Token token = parser.CurrentToken;
        if( parser.Advance() == false )
            return null;

        var expression = ExpressionPart.ParseUntil( parser, ExpressionPart.StopTokens.Semicolon );
        if( expression == null )
            return null;

        // A missing ';' is tolerated; the token found there is still kept as the last token.
        var terminator = parser.CurrentToken;
        if( terminator.m_Token == ";" )
            parser.Advance();

        return new JumpStatement( token, expression, terminator );
    }

    /// <summary>
    /// Format this statement
    /// </summary>
    public override void Format( StatementFormattingSettings settings, int indentLevel, IWatchEditor writer )
    {
        base.Format( settings, indentLevel, writer );

        // Puts one space between the keyword and its expression, unless the expression starts with
        // whitespace.
        if( Expression.FirstToken.m_IsWhiteSpace == false )
            writer.SetName( Expression.FirstToken, " " );

        Expression.Format( this, null, settings, indentLevel, writer );
    }

    /// <summary>
    /// First token of this statement
    /// </summary>
    public override TokenTypes.Token FirstToken
    {
        get
        {
            return Keyword;
        }
    }

    /// <summary>
    /// Last token of this statement
    /// </summary>
    public override TokenTypes.Token LastToken
    {
        get
        {
            return Terminator;
        }
    }

    /// <summary>
    /// A jump statement has no sub statements
    /// </summary>
    public override IEnumerable<Statement2> GetChildren()
    {
        yield break;
    }
}
