/// <summary>
/// Mutable holder for one name string in a public field.
/// </summary>
public class NameHolder
{
	public string Name;
}
