namespace VisualGDBExtensibility.LiveWatch
{
	/// <summary>
	/// The expression a pinned variable was made from, with an optional comment of the user's.
	/// </summary>
	public class PinnedVariableExpression
	{
		public readonly string Expression;
		public readonly string Comment;

		public PinnedVariableExpression(string expression, string comment)
		{
			Expression = expression;
			Comment = comment;
		}

		/// <summary>
		/// The expression of a part of this variable: format has {0} where this expression goes,
		/// e.g. "{0}[3]" for an element. The comment stays with the parent.
		/// </summary>
		public PinnedVariableExpression Derive(string format)
		{
			return new PinnedVariableExpression(string.Format(format, Expression), null);
		}

		public override string ToString() => Expression;
	}
}
