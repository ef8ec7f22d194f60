namespace VisualGDBExpressions
{
	/// <summary>
	/// Evaluates expressions in the context of one stack frame.
	/// </summary>
	public interface IExpressionEvaluator
	{
		/// <summary>
		/// Returns null when the debugger cannot evaluate the expression.
		/// </summary>
		ExpressionValue EvaluateExpression(string expression, string enclosingType);
	}
}
