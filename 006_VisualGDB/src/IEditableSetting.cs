/// <summary>
/// A setting offered for editing, with its label and whether it is read-only.
/// </summary>
internal interface IEditableSetting
{
	bool IsReadOnly { get; }
	string Label { get; set; }
}
