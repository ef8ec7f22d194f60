using System.Collections.Generic;

internal partial class ProjectModel
{
	/// <summary>
	/// What a queued source-group edit does.
	/// </summary>
	public enum SourceGroupEditKind
	{
		/// <summary>Adds the files (SourceGroupEdit.Files) to the group.</summary>
		a,
		/// <summary>Renames the group to SourceGroupEdit.NewName, or deletes it when SourceGroupEdit.NewName is null.</summary>
		b,
		/// <summary>Creates a group named SourceGroupEdit.NewName under the group.</summary>
		c,
		/// <summary>Removes the files (SourceGroupEdit.Files) from the group.</summary>
		d,
	}

	/// <summary>
	/// One source-group edit made through the project tree, kept so that the target's model can
	/// be updated without reloading the CMake project.
	/// </summary>
	public class SourceGroupEdit
	{
		public readonly SourceGroupEditKind Kind;
		/// <summary>The group path the edit applies to (the parent group for a new group).</summary>
		public readonly string Group;
		/// <summary>The new group name.</summary>
		public string NewName;
		/// <summary>The files added or removed.</summary>
		public string[] Files;

		public SourceGroupEdit(SourceGroupEditKind kind, string group)
		{
			Kind = kind;
			Group = group;
		}

		public override string ToString() => Kind + " " + Group;
	}

	/// <summary>
	/// The source-group edits queued for a target, in the order they were made.
	/// </summary>
	public class SourceGroupEditList
	{
		public readonly List<SourceGroupEdit> Edits = new List<SourceGroupEdit>();
	}
}
