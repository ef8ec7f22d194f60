/// <summary>
/// One setting shown as a row of a property page (include directories, a warning level, the
/// startup target): the page reads and writes Value, offers Choices in a drop-down list when
/// there are any, shows the row read-only when IsReadOnly, and shows the value in normal rather
/// than bold text while IsDefault holds for it.
/// </summary>
public interface CompilerOption
{
	/// <summary>The values the drop-down offers; null for a free-form value.</summary>
	object[] Choices { get; }

	object Value { get; set; }

	bool IsReadOnly { get; }

	/// <summary>True when <paramref name="value"/> is what the setting has when nobody set it.</summary>
	bool IsDefault(object value);
}
