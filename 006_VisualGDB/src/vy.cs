/// <summary>
/// An mbed library of a project: a is the folder the library was added in, or null for a
/// library that comes with the platform and has no folder of its own.
/// </summary>
class vy
{
	public string a;

	public vy(string folder)
	{
		a = folder;
	}

	public override string ToString() => a;
}
