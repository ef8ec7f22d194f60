/// <summary>
/// A settings value shown as an expandable entry of a custom descriptor object: the value as it
/// is stored, the values it may take, and whether a value counts as empty (shown plain).
/// </summary>
public interface ExpandableValue
{
	object SerializableValue { get; set; }

	/// <summary>The values the entry may take (an object array).</summary>
	object AvailableValues();

	bool Empty(object value);
}
