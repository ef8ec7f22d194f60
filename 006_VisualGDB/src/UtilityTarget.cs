/// <summary>
/// A component of an ESP-IDF project that the project names but whose contents are not there
/// yet (its package is still being fetched or loaded). The tree shows it as a placeholder node
/// that has the ID the real component node will have, so that node can take its place.
/// </summary>
internal class UtilityTarget : BuildRequest3
{
	public UtilityTarget(string name, string uniqueID)
	{
		Name = name;
		UniqueID = uniqueID;
	}

	/// <summary>
	/// A component known only by its name (one added to the project whose target CMake has not
	/// reported yet): the name is its ID too.
	/// </summary>
	public UtilityTarget(string name)
		: this(name, name)
	{
	}

	/// <summary>The component's name.</summary>
	public string Name { get; }

	/// <summary>The ID of the component's node once it has loaded.</summary>
	public string UniqueID { get; }

	public override string ToString() => Name + " (loading)";
}
