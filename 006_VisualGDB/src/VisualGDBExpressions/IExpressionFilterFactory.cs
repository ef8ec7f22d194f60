using System.Collections.Generic;

namespace VisualGDBExpressions
{
	/// <summary>
	/// Implemented by a public type of a plugin assembly (with a public parameterless
	/// constructor) to hand out the filters the assembly brings.
	/// </summary>
	public interface IExpressionFilterFactory
	{
		/// <summary>
		/// The filters with the type names they apply to; null when there are none.
		/// </summary>
		IEnumerable<ExpressionFilterRecord> CreateExpressionFilters();
	}
}
