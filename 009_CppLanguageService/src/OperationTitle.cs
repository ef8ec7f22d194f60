/// <summary>
/// The name an operation of the language service (a search, a navigation) is logged and shown
/// under, with the log category it belongs to.
/// </summary>
[System.Serializable]
public class OperationTitle
{
	public readonly LogCategory Category;
	public readonly string Name;

	public OperationTitle(LogCategory category, string name)
	{
		Category = category;
		Name = name;
	}

	public override string ToString()
	{
		return Name;
	}
}
