/// <summary>
/// Describes a missing expression
/// </summary>
public class EmptyExpression : ExpressionPart
{
    public EmptyExpression() : base( default( TokenTypes.Token ), default( TokenTypes.Token ) )
    {
    }
}
