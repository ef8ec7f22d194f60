namespace VisualGDBExpressions
{
	/// <summary>
	/// An expression shown as another one is, but with another type name when TypeOverride is
	/// set, so that filters match it by that name.
	/// </summary>
	public class StaticExpressionFilter : IExpression
	{
		readonly IExpression parent;

		/// <summary>
		/// The type name reported instead of the parent's; null keeps the parent's.
		/// </summary>
		public string TypeOverride;

		public StaticExpressionFilter(IExpression parent)
		{
			this.parent = parent;
		}

		public string Type { get { return TypeOverride ?? parent.Type; } }
		public string ShortName { get { return parent.ShortName; } }
		public bool HasRawStringValue { get { return parent.HasRawStringValue; } }
		public string GetRawStringValue(ExpressionValue cachedValue) { return parent.GetRawStringValue(cachedValue); }
		public bool IsArray { get { return parent.IsArray; } }
		public bool IsPointer { get { return parent.IsPointer; } }
		public bool IsCharacterArray { get { return parent.IsCharacterArray; } }
		public int Size { get { return parent.Size; } }
		public ExpressionValue Value { get { return parent.Value; } }
		public AccessType AccessType { get { return parent.AccessType; } }
		public DataOrCode DataOrCode { get { return parent.DataOrCode; } }
		public string FullNameForEvaluator { get { return parent.FullNameForEvaluator; } }
		public string TryGetFullName() { return parent.TryGetFullName(); }
		public bool TrySetValue(string value, out string error) { return parent.TrySetValue(value, out error); }
		public IExpressionChildProvider Children { get { return parent.Children; } }
	}
}
