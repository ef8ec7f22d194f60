/// <summary>
/// An mbed library of a project: Folder is the folder the library was added in, or null for a
/// library that comes with the platform and has no folder of its own.
/// </summary>
class MbedLibrary
{
	public string Folder;

	public MbedLibrary(string folder)
	{
		Folder = folder;
	}

	public override string ToString() => Folder;
}
