/// <summary>
/// The icon of a project tree node: the index of its normal icon and, for nodes that show
/// another icon while expanded (folders), the index of that one.
/// </summary>
public struct OptionalInt
{
	public readonly int Value;
	public readonly int? ExpandedValue;

	public OptionalInt(int value, int? expandedValue)
	{
		Value = value;
		ExpandedValue = expandedValue;
	}

	/// <summary>An icon that stays the same whether the node is expanded or not.</summary>
	/// <summary>The normal icon (the project hierarchy's name for Value).</summary>
	public int b => Value;

	/// <summary>The icon shown while the node is expanded: ExpandedValue, or Value for nodes without one.</summary>
	public int a() => ExpandedValue ?? Value;

	public static OptionalInt FromInt(int value) => new OptionalInt(value, null);

	public override string ToString() => ExpandedValue.HasValue ? $"{Value}/{ExpandedValue.Value}" : Value.ToString();
}
