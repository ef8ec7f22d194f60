/// <summary>
/// Stands in the project tree for a component whose target the code model has not reported yet
/// (shown as "name (loading...)").
/// </summary>
public class PendingComponentItem : BuildRequest3
{
	public readonly string Name;

	public PendingComponentItem(string name)
	{
		Name = name;
	}

	public string UniqueID => "pending-component://" + Name;

	public override string ToString() => Name;
}
