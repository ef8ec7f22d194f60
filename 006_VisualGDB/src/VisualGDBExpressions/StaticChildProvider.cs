/*
 * Holds expression children fixed at construction; GetChildren returns the same array on every
 * call.
 */
using System.Collections.Generic;

namespace VisualGDBExpressions
{
	/// <summary>
	/// Children known in advance.
	/// </summary>
	public class StaticChildProvider : IExpressionChildProvider
	{
		readonly IExpression[] _Children;

		public StaticChildProvider(IEnumerable<IExpression> children)
		{
			// The input is enumerated only here, so later changes to it are not seen.
			_Children = new List<IExpression>(children).ToArray();
		}

		public IExpression[] GetChildren() => _Children;
	}
}
