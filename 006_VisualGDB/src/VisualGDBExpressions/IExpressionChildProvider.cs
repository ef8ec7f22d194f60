namespace VisualGDBExpressions
{
	/// <summary>
	/// Gives the children of an expression node when the view expands it.
	/// </summary>
	public interface IExpressionChildProvider
	{
		IExpression[] GetChildren();
	}
}
