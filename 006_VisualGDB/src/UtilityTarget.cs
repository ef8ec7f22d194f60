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

	/// <summary>The component's name.</summary>
	public string Name { get; }

	/// <summary>The ID of the component's node once it has loaded.</summary>
	public string UniqueID { get; }

	public override string ToString() => Name + " (loading)";
}
