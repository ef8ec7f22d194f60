/*
 * Groups an 'if' with the 'else if' and 'else' branches that follow it. ParseIfElse parses the
 * first branch, then keeps consuming 'else' tokens, each followed by another IfBranch. It stops
 * when no 'else' follows or when a branch without 'if' is read. Formatting formats each branch in
 * order at the same indent.
 */
using System.Collections.Generic;
using System.Linq;
using CppEngine.Statements;

/// <summary>
/// Describes an 'if' statement followed by its 'else if' and 'else' branches
/// </summary>
public class IfElseChain : Statement2
{
    public readonly IfBranch[] Branches;

    public IfElseChain( IfBranch[] statements )
    {
        Branches = statements;
    }

    public static IfElseChain ParseIfElse( StatementReader parser )
    {
        List<IfBranch> statements = new List<IfBranch>();

        var statement = IfBranch.ParseIf( parser );
        if( statement == null )
            return null;
        statements.Add( statement );
        while( parser.IsExhausted == false )
        {
            if( parser.CurrentToken.m_Token != "else" )
                break;

            var elseKeyword = parser.CurrentToken;
            // An 'else' at the very end of the input becomes an ElseBranch placeholder only while
            // parser.IsOpen is true; otherwise the whole chain fails with null.
            if( parser.Advance() == false )
            {
                if( parser.IsOpen == true )
                {
                    statements.Add( new ElseBranch( elseKeyword ) );
                    break;
                }
                else
                    return null;
            }

            // done is computed before ParseIf advances the parser. A plain 'else' must be the last
            // branch, while an 'else if' continues the loop.
            bool done = parser.CurrentToken.m_Token != "if";
            statement = IfBranch.ParseIf( parser, elseKeyword );
            if( statement == null )
                return null;
            statements.Add( statement );
            if( done )
                break;
        }

        return new IfElseChain( statements.ToArray() );
    }

    /// <summary>
    /// Start token (first token) of this statement
    /// </summary>
    public override TokenTypes.Token FirstToken
    {
        get
        {
            // ParseIfElse never builds an empty Branches array, because the first branch is
            // required.
            return Branches[ 0 ].FirstToken;
        }
    }

    /// <summary>
    /// End token (last token) of this statement
    /// </summary>
    public override TokenTypes.Token LastToken
    {
        get
        {
            return Branches[ Branches.Length - 1 ].LastToken;
        }
    }

    /// <summary>
    /// Return all sub statements
    /// </summary>
    public override IEnumerable<Statement2> GetChildren()
    {
        foreach( var statement in Branches )
            yield return statement;
    }

    /// <summary>
    /// Format all statements
    /// </summary>
    public override void Format( StatementFormattingSettings settings, int indentLevel, IWatchEditor writer )
    {
        foreach( var statement in Branches )
            statement.Format( settings, indentLevel, writer );
    }
}
