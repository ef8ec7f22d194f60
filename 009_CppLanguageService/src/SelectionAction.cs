/// <summary>
/// What a selection command does to the check boxes of a list: check all, clear all, or toggle
/// each (Indeterminate).
/// </summary>
public enum SelectionAction
{
	Checked,
	Unchecked,
	Indeterminate,
}
