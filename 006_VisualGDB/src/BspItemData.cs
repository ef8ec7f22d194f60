using System.Collections.Generic;

/// <summary>
/// One BSP of an embedded CMake project as the project tree lists it: the alias the project refers
/// to it by, the CMake target that loads it, and the items shown under it (its frameworks and
/// components).
/// </summary>
internal class BspItemData : BuildRequest3
{
	public readonly string Alias;
	public readonly ProjectModel.BuildTarget Target;
	public readonly List<BuildRequest3> Children = new List<BuildRequest3>();

	public BspItemData(string alias, ProjectModel.BuildTarget target)
	{
		Alias = alias;
		Target = target;
	}

	public string UniqueID => "bsp:" + Alias;

	public override string ToString() => Alias;
}
