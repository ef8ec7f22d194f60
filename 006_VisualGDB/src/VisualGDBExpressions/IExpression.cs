namespace VisualGDBExpressions
{
	/// <summary>
	/// A node of the watch and register views: a name, a value and perhaps children.
	/// </summary>
	public interface IExpression
	{
		string ShortName { get; }
		string Type { get; }
		bool HasRawStringValue { get; }
		string GetRawStringValue(ExpressionValue cachedValue);
		bool IsArray { get; }
		bool IsPointer { get; }
		bool IsCharacterArray { get; }
		int Size { get; }
		ExpressionValue Value { get; }
		AccessType AccessType { get; }
		DataOrCode DataOrCode { get; }

		/// <summary>
		/// The expression the debugger can evaluate again; null when there is none.
		/// </summary>
		string FullNameForEvaluator { get; }
		string TryGetFullName();
		bool TrySetValue(string value, out string error);

		/// <summary>
		/// Null when the node has no children.
		/// </summary>
		IExpressionChildProvider Children { get; }
	}
}
