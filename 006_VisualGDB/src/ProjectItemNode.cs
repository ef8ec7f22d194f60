using KernelItemDescriptor = SourceNodeBase<KernelProject, ProjectImageList.ImageIndex, ItemNode>.FileNode;
using MeldeTia.Tools;

/// <summary>
/// The node of a source file in a kernel project's tree (named apart from the CMake tree's
/// ProjectItemNode base and the CMake tree's SourceFileNode).
/// </summary>
internal class LeafHandler : SourceFileItemBase<KernelProject, ProjectImageList.ImageIndex, ItemNode>
{
	public LeafHandler(KernelProject project, KernelItemDescriptor descriptor, KernelNodeFactory factory) : base(project, descriptor, factory)
	{
		Context = new ItemCommandHandler(this);
	}

	/// <summary>
	/// The base rename runs first; a renamed makefile is then uploaded again.
	/// </summary>
	public override void OnRenamed(string newName)
	{
		base.OnRenamed(newName);
		// Only makefile descriptors are uploaded after a rename.
		if (KernelProject.IsMakefileNode(Item))
			Project.UploadFile(Item);
	}

	protected override bool CanEdit
	{
		get { return Project.HasEntry(Item); }
	}

	/// <summary>
	/// The project removes the file from its module's object list.
	/// </summary>
	protected override FileOperation PrepareDelete(KernelItemDescriptor descriptor, bool permanent)
	{
		return Project.Delete(descriptor);
	}

	/// <summary>
	/// The project renames the file in its module's object list.
	/// </summary>
	protected override FileOperation PrepareRename(KernelItemDescriptor descriptor, string name)
	{
		return Project.Rename(descriptor, name);
	}

	private class ItemCommandHandler : CommandHandlerBase
	{
		public ItemCommandHandler(LeafHandler node)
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
						m_Node.Project.CheckMakefile(PathHelper.GetDirectory(m_Node.Item.FullPath));
						return;
					case CommandId2.RunCommand:
						// The project's terminal is taken to the directory.
						m_Node.Project.SendCommand("cd '" + PathHelper.GetDirectory(m_Node.Item.FullPath).Replace("'", "'\\''") + "'\n");
						return;
				}
			}
		}

		public bool? QueryCommandState(object command)
		{
			ItemNode item = m_Node.Item.Category as ItemNode;
			// OpenMakefile is offered only when the owning target is a module project or a kernel
			// build; RunCommand is always offered.
			bool isGroup = item is ItemNode.KernelModuleItem || item is ItemNode.ReferenceItem2;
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

		readonly LeafHandler m_Node;
	}
}
