/*
 * Shows one source file in the CMake project tree and handles its drag-and-drop, property page and
 * per-file commands. The file's component, the CMake grouping that owns it, decides where it may
 * be dropped and whether a rename reaches the engine. SourceFileCommandHandler maps menu commands
 * to single-file builds, build exclusion, removal and visibility changes through the engine and
 * its project editor. In GetCheckedState, Imported components block every modifying command.
 */
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using VisualGDB.ProjectEngine;

class SourceFileItem2 : SourceFileItemBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>, DataItem, IFileSource<ProjectModel.BuildTarget>
{
	public SourceFileItem2(ProjectBase context, SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>.FileNode entry, ItemViewFactory options)
		: base(context, entry, options)
	{
		CommandHandler = new SourceFileCommandHandler(this);
	}

	protected override bool CanBuild
	{
		get { return _Engine.CanBuildFile(FileEntry); }
	}

	ProjectModel.BuildTarget IFileSource<ProjectModel.BuildTarget>.Component
	{
		// Null when there is no entry or the component is not a BuildTarget.
		get { return Entry?.Component as ProjectModel.BuildTarget; }
	}

	object DataItem.ModelItem
	{
		// This is the value the project item's drag-and-drop code checks with
		// OfType<SourceFileItem2>.
		get { return Entry; }
	}

	protected override ItemNode CreateItemNode(SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>.FileNode entry, bool flag)
	{
		return _Engine.CreateFileNode(entry);
	}

	protected override ItemNode CreateNamedNode(SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>.FileNode entry, string name)
	{
		return _Engine.CreateRenamedFileNode(entry, name);
	}

	public override void OnNameChanged(string newName)
	{
		// The base rename runs first; the engine is told only when the file belongs to a
		// CMakeLists component.
		base.OnNameChanged(newName);
		if (FileEntry.Component is CMakeListsComponent)
			_Engine.OnCMakeListsRenamed(this);
	}

	/// <summary>
	/// A drop moves files only within one component. If this file has no component, or any dragged
	/// item comes from another component or is not a SourceFileItem2, the result is None. An empty
	/// selection gives Move.
	/// </summary>
	public DropEffect QuerySelectionStatus(IEnumerable<DataItem> items)
	{
		if (FileEntry.Component == null)
			return DropEffect.None;
		if (items.FirstOrDefault(IsFromOtherComponent) != null)
			return DropEffect.None;
		return DropEffect.Move;
	}

	public override PropertyBag GetBrowseObject()
	{
		FilePropertyProvider.PropertyHandle handle;
		// The editor supplies extra property folders for this file. When it returns none, the base
		// property page is used unchanged.
		GUIFolderDescriptor[] properties = _Engine.ProjectEditor.GetFileProperties(this, Entry.FullPath, out handle);
		if (!properties.IsNullOrEmpty())
		{
			var browseObject = new PropertyBag2(new SourceFileItemBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>.BrowseObject(this), DisplayName, "Source File Properties");
			browseObject.AdditionalProperties = properties;
			return browseObject;
		}
		return base.GetBrowseObject();
	}

	bool IsFromOtherComponent(DataItem item)
	{
		// This compares references, not values, so two equal but distinct component objects count
		// as different.
		return !ReferenceEquals((item as SourceFileItem2)?.Entry?.Component, FileEntry.Component);
	}

	class SourceFileCommandHandler : CommandHandlerBase
	{
		readonly SourceFileItem2 _Item;

		public SourceFileCommandHandler(SourceFileItem2 item)
		{
			_Item = item;
		}

		public object DefaultTag
		{
			get { return null; }
		}

		public void ExecuteAction(CommandContext args, object command)
		{
			if (command is StandardCommand standardCommand)
			{
				if (standardCommand == StandardCommand.Compile)
					_Item._Engine.BuildSingleFile(_Item.SourceLocation.Path, SingleFileBuildMode.Compile);
			}
			else if (command is ItemCommand itemCommand)
			{
				switch (itemCommand)
				{
					// Each handled case returns, so at most one engine call runs per command.
					case ItemCommand.Assemble:
						_Item._Engine.BuildSingleFile(_Item.SourceLocation.Path, SingleFileBuildMode.Assemble);
						return;
					case ItemCommand.Preprocess:
						_Item._Engine.BuildSingleFile(_Item.SourceLocation.Path, SingleFileBuildMode.Preprocess);
						return;
					case ItemCommand.ExcludeFromBuild:
						_Item._Engine.ProjectEditor.SetExcludedFromBuild(_Item.Entry, true);
						return;
					case ItemCommand.IncludeInBuild:
						_Item._Engine.ProjectEditor.SetExcludedFromBuild(_Item.Entry, false);
						return;
					// The file reference is removed first, and the entry is then also marked as
					// excluded from the build.
					case ItemCommand.RemoveFromProject:
						_Item._Engine.RemoveFileReference(_Item.Entry);
						_Item._Engine.ProjectEditor.SetExcludedFromBuild(_Item.Entry, true);
						return;
					case ItemCommand.MakePrivate:
						_Item._Engine.ProjectEditor.SetFileVisibility(_Item.Entry.Component, false, _Item.Entry.Target);
						return;
					case ItemCommand.MakePublic:
						_Item._Engine.ProjectEditor.SetFileVisibility(_Item.Entry.Component, true, _Item.Entry.Target);
						return;
				}
			}
		}

		/// <summary>
		/// Files in an Imported component cannot be built on their own or edited.
		/// </summary>
		bool CanModify
		{
			get
			{
				if (_Item.Entry.Component is ImportedComponent)
					return false;
				return true;
			}
		}

		public bool? GetCheckedState(object command)
		{
			if (command is ItemCommand itemCommand)
			{
				switch (itemCommand)
				{
					case ItemCommand.Assemble:
						return CanModify && _Item._Engine.CanBuildSingleFile(_Item.SourceLocation.Path, SingleFileBuildMode.Assemble);
					case ItemCommand.Preprocess:
						return CanModify && _Item._Engine.CanBuildSingleFile(_Item.SourceLocation.Path, SingleFileBuildMode.Preprocess);
					case ItemCommand.ExcludeFromBuild:
						// The Excluded attribute makes Exclude and Include mutually exclusive:
						// only one of them is enabled for a file.
						return CanModify && _Item.Entry != null && !_Item.Entry.HasAttribute(ItemAttributes.Excluded);
					case ItemCommand.RemoveFromProject:
						// The "== false" comparison also gives false when Entry is null, so
						// removal is offered only for included entries the engine can drop.
						return CanModify && _Item.Entry?.HasAttribute(ItemAttributes.Excluded) == false && _Item._Engine.CanRemoveFileReference(_Item.Entry);
					case ItemCommand.IncludeInBuild:
						return CanModify && _Item.Entry != null && _Item.Entry.HasAttribute(ItemAttributes.Excluded);
					case ItemCommand.MakePrivate:
						// A missing entry counts as not public through "?? false", so MakePrivate
						// is offered only for files currently marked Public.
						return CanModify && (_Item.Entry?.HasAttribute(ItemAttributes.Public) ?? false) && _Item._Engine.ProjectEditor.CanSetFileVisibility(_Item.Entry.Component, false, _Item.Entry.Target);
					case ItemCommand.MakePublic:
						// The visibility check is asked with true here, the same value as the
						// MakePublic action passes.
						return CanModify && _Item.Entry?.HasAttribute(ItemAttributes.Public) == false && _Item._Engine.ProjectEditor.CanSetFileVisibility(_Item.Entry.Component, true, _Item.Entry.Target);
					default:
						return null;
				}
			}

			// Compile is the only standard command handled; it skips the CanModify check and asks
			// the engine directly.
			if (command is StandardCommand standardCommand)
			{
				if (standardCommand == StandardCommand.Compile)
					return _Item._Engine.CanBuildSingleFile(_Item.SourceLocation.Path, SingleFileBuildMode.Compile);
				return null;
			}

			return null;
		}
	}
}
