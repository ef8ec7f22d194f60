/// <summary>
/// Pairs a name with a boolean flag in a small mutable value type.
/// </summary>
internal struct NamedFlag
{
	public string Name;
	public bool Flag;

	public NamedFlag(string name, bool flag)
	{
		Name = name;
		Flag = flag;
	}
}
