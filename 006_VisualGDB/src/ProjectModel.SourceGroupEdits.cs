using System.Collections.Generic;

internal partial class ProjectModel
{
	/// <summary>
	/// What a queued source-group edit does.
	/// </summary>
	public enum v
	{
		/// <summary>Adds the files (g.c) to the group.</summary>
		a,
		/// <summary>Renames the group to g.a, or deletes it when g.a is null.</summary>
		b,
		/// <summary>Creates a group named g.a under the group.</summary>
		c,
		/// <summary>Removes the files (g.c) from the group.</summary>
		d,
	}

	/// <summary>
	/// One source-group edit made through the project tree, kept so that the target's model can
	/// be updated without reloading the CMake project.
	/// </summary>
	public class g
	{
		public readonly v Kind;
		/// <summary>The group path the edit applies to (the parent group for a new group).</summary>
		public readonly string Group;
		/// <summary>The new group name.</summary>
		public string a;
		/// <summary>The files added or removed.</summary>
		public string[] c;

		public g(v kind, string group)
		{
			Kind = kind;
			Group = group;
		}

		public override string ToString() => Kind + " " + Group;
	}

	/// <summary>
	/// The source-group edits queued for a target, in the order they were made.
	/// </summary>
	public class l
	{
		public readonly List<g> a = new List<g>();
	}
}
