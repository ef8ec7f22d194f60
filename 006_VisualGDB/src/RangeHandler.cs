using MeldeTia.Tools;
using KernelFolder = SourceNodeBase<KernelProject, ProjectImageList.ImageIndex, ItemNode>.FolderGroupNode;

/// <summary>
/// The node of a source folder in a kernel project's tree. A folder of a target gets the target's
/// item commands, and besides them opens the folder's Makefile and takes the project's terminal
/// to the folder.
/// </summary>
internal class RangeHandler : SourceFolderNode2<KernelProject, ProjectImageList.ImageIndex, ItemNode>
{
	public RangeHandler(KernelProject project, KernelFolder folder, KernelNodeFactory factory)
		: base(project, folder, factory, ProjectImageList.ImageIndex.Folder_Normal_Closed, ProjectImageList.ImageIndex.Folder_Normal_Open)
	{
	}

	/// <summary>
	/// Folders without a target get no handlers.
	/// </summary>
	protected override void ApplyFolder(KernelFolder folder)
	{
		ItemPath = Project.GetFilePath(folder.FullPath);
		if (folder.Target != null)
		{
			FolderCommands handler = new FolderCommands(Project, folder.Target, folder.RelativePath);
			Context = handler;
			Toolchain = handler;
			return;
		}

		Context = null;
		Toolchain = null;
	}

	class FolderCommands : ItemCommandHandler<KernelProject, ItemNode>
	{
		public FolderCommands(KernelProject project, ItemNode item, string subPath)
			: base(project, item, subPath)
		{
		}

		/// <summary>The folder under the target's base directory.</summary>
		string FolderPath => PathUtils.Combine(target?.BaseDirectory, initialFolder);

		public override void HandleCommand(CommandContext context, object command)
		{
			if (command is CommandId2)
			{
				switch ((CommandId2)command)
				{
					case CommandId2.OpenMakefile:
						project.CheckMakefile(FolderPath);
						break;
					case CommandId2.RunCommand:
						project.SendCommand("cd '" + FolderPath.Replace("'", "'\\''") + "'\n");
						break;
				}
			}

			base.HandleCommand(context, command);
		}

		/// <summary>
		/// The Makefile is offered for folders of module projects and kernel builds, the terminal
		/// for every folder; other commands go to the item commands.
		/// </summary>
		public override bool? CanHandleCommand(object command)
		{
			bool hasMakefiles = target is ItemNode.KernelModuleItem || target is ItemNode.ReferenceItem2;
			if (command is CommandId2)
			{
				CommandId2 id = (CommandId2)command;
				if (hasMakefiles && id == CommandId2.OpenMakefile)
					return true;
				if (id == CommandId2.RunCommand)
					return true;
			}

			return base.CanHandleCommand(command);
		}
	}
}
