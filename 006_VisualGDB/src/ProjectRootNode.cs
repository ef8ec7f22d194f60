/*
 * A tree node for a project entry in a workspace. Renames are passed on to the workspace. The
 * entry's status and its creation go through the workspace's project list, which gives Normal when
 * it has no status for the entry.
 */
using RootItemDescriptor = SourceNodeBase<Workspace, Images.ImageIndex, ProjectSettings>.FileNode;

internal class ProjectRootNode : ProjectNodeBase<Workspace, Images.ImageIndex, ProjectSettings>
{
	public ProjectRootNode(Workspace workspace, RootItemDescriptor descriptor, IProjectBuilder<Workspace> host) : base(workspace, descriptor, host)
	{
	}

	public override void OnRenamed(string newName)
	{
		base.OnRenamed(newName);
		Project.RenameProject(Entry, newName);
	}

	protected override bool CanProvide
	{
		get
		{
			ItemStyle style;
			// True only when the project list has a status for this entry.
			return Project.ProjectList.TryGetStatus(Entry, out style);
		}
	}

	public override ItemStyle Status
	{
		get
		{
			ItemStyle style;
			if (!Project.ProjectList.TryGetStatus(Entry, out style))
				return ItemStyle.Normal;
			return style;
		}
	}

	protected override FileOperation CreateNode(RootItemDescriptor descriptor)
	{
		return Project.ProjectList.CreateNode(descriptor, null);
	}

	protected override FileOperation CreateNamedNode(RootItemDescriptor descriptor, string name)
	{
		return Project.ProjectList.CreateNode(descriptor, name);
	}
}
