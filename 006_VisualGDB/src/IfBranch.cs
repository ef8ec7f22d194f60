/*
 * Represents one branch of an if/else chain: an 'if (cond)', an 'else if', or a plain 'else'.
 * ParseIf reads the header when the current token is 'if'; otherwise, given the preceding 'else'
 * token, it reads only the body. Format places a leading 'else' on its own line or after one
 * space, then leaves the header and body to ControlStatement.
 */
using CppEngine.Statements;

public class IfBranch : ControlStatement
{
    public readonly TokenTypes.Token Keyword;
    public readonly TokenTypes.Token ElseKeyword;

    /// <summary>
    /// A conditional statement
    /// </summary>
    protected IfBranch( ControlStatement.ControlHeader part, Statement2 contents, TokenTypes.Token keyword, TokenTypes.Token elseToken )
        : base( part, contents, null )
    {
        // Keyword is the 'if' token and is default for a plain else. ElseKeyword is the preceding
        // 'else' and is default for the first branch.
        Keyword = keyword;
        ElseKeyword = elseToken;
    }

    /// <summary>
    /// Parse an if statement; the (conditional) is optional
    /// </summary>
    public static IfBranch ParseIf( StatementReader parser, TokenTypes.Token keyword = default( TokenTypes.Token ) )
    {
        var keywordSet = parser.CurrentToken;
        TokenTypes.Token ifToken;
        ifToken = default( TokenTypes.Token );
        ControlStatement.ControlHeader part;
        part = default( ControlStatement.ControlHeader );
        bool isIfStatement = false;
        // Without 'if', the branch is accepted only when the caller passed the 'else' token.
        // isIfStatement then becomes true, the header step is skipped, and part stays default.
        if( parser.CurrentToken.m_Token != "if" )
        {
            if( keyword.m_Token == null )
                throw new ParseException( parser.CurrentToken, "Invalid 'if' statement" );
            isIfStatement = true;
        }
        if( isIfStatement == false )
        {
            ifToken = parser.CurrentToken;
            if( parser.Advance() == false )
                return null;

            // keywordSet was captured before advancing, so the header's Keyword is the 'if' token.
            part = ControlStatement.ParseControlHeader( parser, keywordSet );
            if( part.Expressions == null )
                return null;
            // 'if' takes exactly one expression, so 'if (a; b)' throws.
            if( part.Expressions.Length != 1 )
                throw new ParseException( parser.CurrentToken, "Expected 1 control expression for the 'if' statement, found " + part.Expressions.Length );
        }
        var content = parser.ParseStatement();
        if( content == null )
            return null;
        return new IfBranch( part, content, ifToken, keyword );
    }

    /// <summary>
    /// Leading token of this statement
    /// </summary>
    public override TokenTypes.Token FirstToken
    {
        get
        {
            // An 'else' or 'else if' branch starts at its 'else' token.
            if( ElseKeyword.m_Token != null )
                return ElseKeyword;
            return Keyword;
        }
    }

    /// <summary>
    /// Format this statement
    /// </summary>
    public override void Format( StatementFormattingSettings settings, int indentLevel, IWatchEditor writer )
    {
        if( ElseKeyword.m_Token != null )
        {
            // With NewLines.Else, the 'else' goes on its own line at the chain's indent; otherwise
            // it is joined to what precedes it by a single space.
            if( settings.NewLines.Else )
                writer.SetIndex( FirstToken, indentLevel );
            else
                writer.SetName( FirstToken, " " );
        }
        base.Format( settings, indentLevel, writer );
    }

    /// <summary>
    /// True if this branch follows an 'else' keyword
    /// </summary>
    protected bool IsSubStatementRequired
    {
        get
        {
            return ElseKeyword.m_Token != null;
        }
    }
}
