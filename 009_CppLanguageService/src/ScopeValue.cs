/// <summary>
/// What the translation-unit combo of the navigation bar shows for one unit a file is parsed in:
/// its label and whether it is the unit in use.
/// </summary>
public class ScopeValue
{
	public string Label;
	public bool IsActive;

	public override string ToString()
	{
		return Label ?? "";
	}
}
