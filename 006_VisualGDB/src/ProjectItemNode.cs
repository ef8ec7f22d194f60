using KernelItemDescriptor = SourceNodeBase<KernelProject, Icons.ImageIndex, ProjectItem>.FileNode;
using MeldeTia.Tools;

internal class ProjectItemNode : ProjectNodeBase<KernelProject, Icons.ImageIndex, ProjectItem>
{
	public ProjectItemNode(KernelProject project, KernelItemDescriptor descriptor, KernelNodeFactory factory) : base(project, descriptor, factory)
	{
		CommandHandler = new ItemCommandHandler(this);
	}

	/// <summary>
	/// The base rename runs first; a renamed makefile is then uploaded again.
	/// </summary>
	public override void OnRenamed(string newName)
	{
		base.OnRenamed(newName);
		// Only makefile descriptors are uploaded after a rename.
		if (KernelProject.IsMakefile(Descriptor))
			Project.UploadFile(Descriptor);
	}

	protected override bool CanRemove
	{
		get { return Project.HasItem(Descriptor); }
	}

	/// <summary>
	/// Despite its name, this override calls DeleteSourceFile on the project.
	/// </summary>
	protected override FileOperation CreateNode(KernelItemDescriptor descriptor)
	{
		return Project.DeleteSourceFile(descriptor);
	}

	/// <summary>
	/// Despite its name, this override calls RenameSourceFile on the project.
	/// </summary>
	protected override FileOperation CreateNamedNode(KernelItemDescriptor descriptor, string name)
	{
		return Project.RenameSourceFile(descriptor, name);
	}

	private class ItemCommandHandler : CommandHandlerBase
	{
		public ItemCommandHandler(ProjectItemNode node)
		{
			m_Node = node;
		}

		public object CommandKey { get { return null; } }

		public void HandleCommand(CommandContext context, object command)
		{
			if (command is CommandId2)
			{
				switch ((CommandId2)command)
				{
					case CommandId2.OpenMakefile:
						// The command acts on the directory that contains the item, not on the
						// item itself.
						m_Node.Project.OpenMakefile(PathHelper.GetDirectory(m_Node.Entry.Path));
						return;
					case CommandId2.RunCommand:
						m_Node.Project.ExecuteCommand(PathHelper.GetDirectory(m_Node.Entry.Path));
						return;
				}
			}
		}

		public bool? QueryCommandState(object command)
		{
			ProjectItem item = (m_Node.Entry.Parent as KernelTargetNode)?.Item;
			// OpenMakefile is offered only when the parent target is a source category or module
			// collection; RunCommand is always offered.
			bool isGroup = item is ProjectItem.SourceCategory || item is ProjectItem.ModuleCollection;
			if (command is CommandId2)
			{
				CommandId2 id = (CommandId2)command;
				if (isGroup && id == CommandId2.OpenMakefile)
					return true;
				if (id == CommandId2.RunCommand)
					return true;
			}
			return null;
		}

		readonly ProjectItemNode m_Node;
	}
}
