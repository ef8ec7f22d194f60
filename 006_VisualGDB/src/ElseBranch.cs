using CppEngine.Statements;

/// <summary>
/// Dummy statement, representing a trailing 'else' without a body
/// </summary>
public class ElseBranch : IfBranch
{
    /// <summary>
    /// There is no header or body here. ControlStatement.LastToken would return the default token,
    /// so both token properties are overridden.
    /// </summary>
    public ElseBranch( TokenTypes.Token elseToken ) : base( new ControlStatement.ControlHeader(), null, default( TokenTypes.Token ), elseToken )
    {
    }

    /// <summary>
    /// Start token of this statement
    /// </summary>
    public override TokenTypes.Token FirstToken
    {
        get
        {
            return ElseKeyword;
        }
    }

    /// <summary>
    /// End token of this statement
    /// </summary>
    public override TokenTypes.Token LastToken
    {
        get
        {
            return ElseKeyword;
        }
    }

    public override bool IsImplicit
    {
        get
        {
            return true;
        }
    }
}
