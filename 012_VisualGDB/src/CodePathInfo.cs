/// <summary>
/// One entry of the call path that leads to a code location: the caller's name, the return address
/// in it and whether it is the currently selected entry.
/// </summary>
public class CodePathInfo
{
	public string Name;
	public ulong Address;
	public bool IsSelected;
	/// <summary>Function symbol the address belongs to, if it is known.</summary>
	public string Symbol;

	public CodePathInfo()
	{
	}

	public CodePathInfo(string name, ulong address, bool isSelected)
	{
		Name = name;
		Address = address;
		IsSelected = isSelected;
	}

	public override string ToString()
	{
		return string.Format("{0} (0x{1:x})", Name, Address);
	}
}
