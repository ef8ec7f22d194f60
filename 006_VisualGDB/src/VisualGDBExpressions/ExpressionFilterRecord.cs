using System.Collections.Generic;

namespace VisualGDBExpressions
{
	/// <summary>
	/// A filter with its triggers: parts of type names. The filter is tried on an expression
	/// whose type name contains any of them.
	/// </summary>
	public class ExpressionFilterRecord
	{
		public IExpressionFilter Filter;
		public List<string> Triggers;
	}
}
