using System.Collections.Generic;
using VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF.CMake;
using CMakeCodeModel = CMakeServerClient.Message.Reply.CodeModel;

/// <summary>
/// A group of CMake targets of an ESP-IDF project shown under one tree node: the SDK's
/// components, the project's own components or the other targets.
/// </summary>
internal class ExecutableTarget : BuildRequest3
{
	public readonly TargetType Type;

	/// <summary>The targets of the group, each listed once, in the order they were found.</summary>
	public readonly List<CMakeCodeModel.Target> Items = new List<CMakeCodeModel.Target>();

	/// <summary>The saved component state the group was built with, if any.</summary>
	public object Model;

	public ExecutableTarget(TargetType type)
	{
		Type = type;
	}

	public string Name
	{
		get
		{
			switch (Type)
			{
				case TargetType.IDFComponent:
					return "ESP-IDF Components";
				case TargetType.CustomComponent:
					return "Components";
				default:
					return "Targets";
			}
		}
	}

	public string UniqueID => "espidf-group:" + Type;

	/// <summary>
	/// The components added to the group whose targets CMake has not reported yet (the names the
	/// saved component state holds); the tree shows them as loading placeholders.
	/// </summary>
	public IEnumerable<string> ExtraExecutables => Model as string[];

	/// <summary>The targets listed under the group's node.</summary>
	public IEnumerable<CMakeCodeModel.Target> ExtraTargets => Items;

	/// <summary>
	/// Adds the target unless the group already holds it.
	/// </summary>
	public void AddUnique(CMakeCodeModel.Target target)
	{
		if (target != null && !Items.Contains(target))
			Items.Add(target);
	}

	public override string ToString() => Name + " (" + Items.Count + ")";
}
