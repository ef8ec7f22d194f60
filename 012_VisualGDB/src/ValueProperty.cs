/// <summary>
/// The editor of one typed value in the property grid: its current value, the entries offered in
/// its drop-down, whether other text may be typed, and whether a value is the default.
/// </summary>
public interface ValueProperty
{
	object Value { get; set; }

	/// <summary>The drop-down entries, or null for none.</summary>
	object[] SuggestedValues { get; }

	bool SupportsCustomValues { get; }

	bool IsDefaultValue(object value);
}
