/// <summary>
/// A list of values that has a name (the variable it is stored in).
/// </summary>
public interface INamedListNode
{
	string Name { get; }
}
