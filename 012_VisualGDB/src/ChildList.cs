using System;
using VisualGDBExpressions;

/// <summary>
/// The children of a watch expression, fetched from the expression's child provider on first use
/// and kept for later calls. An expression without a child provider has no children.
/// </summary>
class ChildList
{
	private readonly IExpression _Expression;
	private readonly object _Lock = new object();
	private IExpression[] _Children;

	public ChildList(IExpression expression)
	{
		_Expression = expression;
	}

	private IExpression[] Load()
	{
		lock (_Lock)
		{
			if (_Children == null)
				_Children = _Expression?.Children?.GetChildren() ?? new IExpression[0];
			return _Children;
		}
	}

	public bool HasChildren()
	{
		// The provider's presence is enough: asking it for the list may be expensive, and an
		// expression with a provider is shown as expandable.
		if (_Children != null)
			return _Children.Length > 0;
		return _Expression?.Children != null;
	}

	public int Count()
	{
		return Load().Length;
	}

	/// <summary>Null when the index is out of range.</summary>
	public IExpression GetChild(int index)
	{
		var children = Load();
		if (index < 0 || index >= children.Length)
			return null;
		return children[index];
	}

	/// <summary>
	/// Up to count children starting at first; fewer (or none) when the list ends earlier.
	/// </summary>
	public IExpression[] GetRange(int first, int count)
	{
		var children = Load();
		if (first < 0 || first >= children.Length || count <= 0)
			return new IExpression[0];
		int n = Math.Min(count, children.Length - first);
		var result = new IExpression[n];
		Array.Copy(children, first, result, 0, n);
		return result;
	}
}
