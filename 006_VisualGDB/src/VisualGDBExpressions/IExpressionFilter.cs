namespace VisualGDBExpressions
{
	/// <summary>
	/// Replaces an expression by a view of it made for its type (e.g. a container shown as its
	/// elements).
	/// </summary>
	public interface IExpressionFilter
	{
		/// <summary>
		/// Whether the filter can show the expression; priority ranks it among other filters
		/// that can.
		/// </summary>
		bool Probe(IExpression expression, IExpressionEvaluator evaluator, out int priority);

		/// <summary>
		/// The filtered view of the expression; null when the filter declines it.
		/// </summary>
		IExpression Attach(IExpression expression, IExpressionEvaluator evaluator);
	}
}
