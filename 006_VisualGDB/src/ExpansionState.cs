/// <summary>
/// The expansion state a code browser node reports in bits 6-7 of its packed flags.
/// </summary>
public enum ExpansionState
{
	Leaf = 0,
	Collapsed = 1,
	Expanded = 2,
}
