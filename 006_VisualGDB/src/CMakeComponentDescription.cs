using System.Collections.Generic;
using VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF.CMake;

/// <summary>
/// A group of an ESP-IDF CMake project's tree: the components (the project's own or the SDK's)
/// or the other targets, with the source files listed directly under the group and the targets in
/// it.
/// </summary>
internal class CMakeComponentDescription : BuildRequest3
{
	public readonly string Name;
	public readonly TargetType Type;
	public string[] SourceFiles;
	public readonly List<ProjectModel.BuildTarget> Targets = new List<ProjectModel.BuildTarget>();

	public CMakeComponentDescription(string name, TargetType type)
	{
		Name = name;
		Type = type;
	}

	public string UniqueID => "idfgroup:" + Type + ":" + Name;

	public override string ToString() => Name;
}
