/// <summary>
/// A property value that the properties window edits with a drop-down: it lists the suggested
/// values and, where SupportsCustomValues is set, also takes a value typed in by the user.
/// </summary>
public interface ItemReference
{
	object[] SuggestedValues { get; }

	object Value { get; set; }

	bool SupportsCustomValues { get; }

	/// <summary>
	/// True when the value is the default one (the window shows it in normal rather than bold
	/// type).
	/// </summary>
	bool IsDefaultValue(object value);
}
