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
	public static OptionalInt FromInt(int value) => new OptionalInt(value, null);

	public override string ToString() => ExpandedValue.HasValue ? $"{Value}/{ExpandedValue.Value}" : Value.ToString();
}
