/*
 * Shows one source file inside a CMake target as a tree node. Delete and rename go through
 * operations built by the project. The property page comes from the project's edit manager when it
 * resolves bindings for the file's location. A nested handler sends the per-file commands
 * (compile, assemble, preprocess, exclude, include, detach, overrides) to the project or the edit
 * manager. It enables them from the file's category and access flags.
 */
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using VisualGDB.ProjectEngine;

internal class CMakeSourceFileItem : SourceFileItemBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>, DataItem, ITargetHolder<ProjectModel.BuildTarget>
{
	public CMakeSourceFileItem(ProjectBase root, FileNode node, ItemViewFactory viewFactory)
		: base(root, node, viewFactory)
	{
		Context = new CMakeSourceFileCommands(this);
	}

	protected override bool CanEdit => Project.IsSelectableItem(projectItem);

	/// <summary>
	/// Null when there is no item or its category is not a BuildTarget.
	/// </summary>
	ProjectModel.BuildTarget ITargetHolder<ProjectModel.BuildTarget>.Target => Item?.Category as ProjectModel.BuildTarget;

	object DataItem.ModelItem => Item;

	protected override FileOperation PrepareDelete(FileNode node, bool permanently)
	{
		return Project.CreateDeleteOperation(node);
	}

	protected override FileOperation PrepareRename(FileNode node, string newName)
	{
		return Project.CreateRenameOperation(node, newName);
	}

	/// <summary>
	/// The base rename runs first. The project is then told only when the file belongs to a
	/// BuildFileSet.
	/// </summary>
	public override void OnRenamed(string newName)
	{
		base.OnRenamed(newName);
		if (projectItem.Category is BuildFileSet)
			Project.OnBuildFileRenamed(this);
	}

	/// <summary>
	/// Removal needs this file to have a category, and every selected item to share that exact
	/// category object. Items of another type compare as null and deny it, as does a mix of files
	/// from two targets.
	/// </summary>
	public SetupOptions GetRemoveStatus(IEnumerable<DataItem> items)
	{
		if (projectItem.Category == null)
			return SetupOptions.Denied;
		if (items.FirstOrDefault(IsFromOtherCategory) != null)
			return SetupOptions.Denied;
		return SetupOptions.Allowed;
	}

	public override BrowseObjectBase Validate()
	{
		CMakeStatement.CMakeCommandInfo commandInfo;
		// The edit manager's bindings are used when there are any; otherwise the base page is
		// shown.
		TypeBinding[] properties = Project.EditManager.Resolve(this, Item.Location, out commandInfo);
		if (!properties.IsNullOrEmpty())
		{
			ItemSet result = new ItemSet(new SourceFileItemBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>.BrowseObject(this), Label, "Source File Properties");
			result.Entries = properties;
			return result;
		}
		return base.Validate();
	}

	/// <summary>
	/// Compares by reference, so two equal but distinct category objects count as different.
	/// </summary>
	private bool IsFromOtherCategory(DataItem item)
	{
		return !ReferenceEquals((item as CMakeSourceFileItem)?.Item?.Category, projectItem.Category);
	}

	private class CMakeSourceFileCommands : CommandHandlerBase
	{
		private readonly CMakeSourceFileItem _Item;

		public CMakeSourceFileCommands(CMakeSourceFileItem item)
		{
			_Item = item;
		}

		public object ExtraData => null;

		public void HandleCommand(CommandContext context, object command)
		{
			if (command is FileCommandIds)
			{
				if ((FileCommandIds)command == FileCommandIds.Compile)
					_Item.Project.BuildSingleFile(_Item.Item, SingleFileBuildMode.Compile);
			}
			else if (command is CommandId)
			{
				switch ((CommandId)command)
				{
					case CommandId.Assemble:
						_Item.Project.BuildSingleFile(_Item.Item, SingleFileBuildMode.Assemble);
						return;
					case CommandId.Preprocess:
						_Item.Project.BuildSingleFile(_Item.Item, SingleFileBuildMode.Preprocess);
						return;
					case CommandId.ExcludeFromBuild:
						_Item.Project.EditManager.ApplySourceProperty(_Item.Item, true);
						return;
					case CommandId.IncludeInBuild:
						_Item.Project.EditManager.ApplySourceProperty(_Item.Item, false);
						return;
					case CommandId.ExcludeAndDetach:
						// The file is detached first, then marked excluded.
						_Item.Project.DetachFile(_Item.Item);
						_Item.Project.EditManager.ApplySourceProperty(_Item.Item, true);
						return;
					case CommandId.RemoveOverride:
						_Item.Project.EditManager.EnsureSupported(_Item.Item.Category, false, _Item.Item.FullPath);
						return;
					case CommandId.AddOverride:
						_Item.Project.EditManager.EnsureSupported(_Item.Item.Category, true, _Item.Item.FullPath);
						return;
				}
			}
		}

		/// <summary>
		/// Files whose category is a ProjectSelection are not offered the build-related commands
		/// below; Compile is not gated by this.
		/// </summary>
		private bool IsBuildable => !(_Item.Item.Category is ProjectSelection);

		public bool? QueryCommandState(object command)
		{
			if (command is CommandId)
			{
				switch ((CommandId)command)
				{
					case CommandId.Assemble:
						return IsBuildable && _Item.Project.CanBuildSingleFile(_Item.Item, SingleFileBuildMode.Assemble);
					case CommandId.Preprocess:
						return IsBuildable && _Item.Project.CanBuildSingleFile(_Item.Item, SingleFileBuildMode.Preprocess);
					case CommandId.ExcludeFromBuild:
						// A set Read flag here stands for an excluded file: Exclude needs it clear
						// and Include needs it set. A null item makes both comparisons false, so
						// the command is disabled.
						return IsBuildable && _Item.Item?.HasFlag(AccessFlags4.Read) == false;
					case CommandId.ExcludeAndDetach:
						return IsBuildable && _Item.Item?.HasFlag(AccessFlags4.Read) == false && _Item.Project.CanDetachFile(_Item.Item);
					case CommandId.IncludeInBuild:
						return IsBuildable && _Item.Item?.HasFlag(AccessFlags4.Read) == true;
					case CommandId.RemoveOverride:
						// The Write flag marks an existing override. Each branch checks the
						// override change with the same flag its command passes.
						return IsBuildable && (_Item.Item?.HasFlag(AccessFlags4.Write) ?? false) && _Item.Project.EditManager.IsFileIgnored(_Item.Item.Category, false, _Item.Item.FullPath);
					case CommandId.AddOverride:
						// Mirrors RemoveOverride: the Write flag must be clear and the check
						// passes true, as the AddOverride command does.
						return IsBuildable && _Item.Item?.HasFlag(AccessFlags4.Write) == false && _Item.Project.EditManager.IsFileIgnored(_Item.Item.Category, true, _Item.Item.FullPath);
					default:
						return null;
				}
			}

			if (command is FileCommandIds)
			{
				if ((FileCommandIds)command == FileCommandIds.Compile)
					return _Item.Project.CanBuildSingleFile(_Item.Item, SingleFileBuildMode.Compile);
				return null;
			}

			return null;
		}
	}
}
