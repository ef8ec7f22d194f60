/*
 * A partition node for entries that have a SPIFFS image target, whose ProjectSelection it keeps in
 * _Selection. IsFreeSlot is overridden to accept only entries with an image; it stores the
 * selection and subscribes to its Changed event, so the node's children mirror the image's source
 * tree. Removal, renaming, and the browse object's folder and flash options all edit the image
 * target's properties through the project's EditManager. Commands go to a folder menu handler
 * first and fall back to the partition handler.
 */
using System;
using System.Linq;
using MeldeTia.Tools;

partial class SpiffsPartitionItem : PartitionItem, IStatusSource
{
	/// <summary>
	/// Assigned in IsFreeSlot, which runs from the base constructor through MatchesSource, before
	/// this class's constructor body.
	/// </summary>
	ProjectSelection _Selection;
	/// <summary>The spiffs_create_partition_image option that flashes the image with the project.</summary>
	const string FLASH_IN_PROJECT = "FLASH_IN_PROJECT";

	public new bool IsBusy
	{
		get
		{
			return true;
		}
	}

	public string StatusText
	{
		get
		{
			return _Selection?.b?.PathInfo?.FullPath;
		}
	}

	public SpiffsPartitionItem(EspIdfCMakeSubsystem project, PartitionTable.PartitionBase entry) : base(project, entry, true)
	{
		Context = new SpiffsCommandHandler(this);
	}

	/// <summary>
	/// Comments out the CSV line first, then removes the image target when one is attached.
	/// </summary>
	public override void MarkPartitionIndex(bool undo)
	{
		base.MarkPartitionIndex(undo);
		if (_Selection.Project != null)
			Project.EditManager.RemoveTarget(_Selection.Project, false);
	}
	/// <summary>
	/// Resolves spiffs.source against the path returned by GetTargetName, and returns an empty
	/// string when the property is unset.
	/// </summary>
	public string GetSourceDirectory()
	{
		ConfigReader v = Project.EditManager.GetTargetPropertyList(_Selection.Project);
		string part_source_dir = ConfigValueParser.GetString(v.GetProperty("spiffs.source", true));
		if (part_source_dir == null)
			return "";
		string build_dir = Project.GetTargetName(_Selection.Project, null, false);
		return System.IO.Path.GetFullPath(System.IO.Path.Combine(build_dir, part_source_dir));
	}

	public override void Rename(string name)
	{
		base.Rename(name);
		ConfigReader v = Project.EditManager.GetTargetPropertyList(_Selection.Project);
		ConfigValueParser.SetString(v.GetProperty("target.name", true), name);
	}

	protected override PartitionItem.BrowseObject CreateBrowseObject()
	{
		return new BrowseObject(this);
	}

	/// <summary>
	/// Unsubscribes from any previous selection before rebinding, so repeated matches do not stack
	/// handlers. A null lib is rejected, leaving image-less entries to PartitionItem.
	/// </summary>
	protected override bool IsFreeSlot(ProjectSelection lib)
	{
		if (_Selection?.b != null)
			_Selection.b.Changed -= Selection_Changed;
		if (lib == null)
			return false;
		_Selection = lib;
		if (_Selection.b != null)
			_Selection.b.Changed += Selection_Changed;
		UpdateMenu();
		return true;
	}

	/// <summary>
	/// Asks a SourceFileCollector to reload the image node's items; nothing happens when the
	/// selection has no node.
	/// </summary>
	public void Refresh()
	{
		if (_Selection.b != null)
			new SourceFileCollector(Project.RemoteFileSystem, Project.ActiveContext).LoadItems(new[] { _Selection.b });
	}
	void UpdateMenu()
	{
		UpdateChildren(_Selection?.b?.Children ?? new BuildRequest3[0]);
	}
	/// <summary>
	/// Reacts only to the node that is currently bound.
	/// </summary>
	private void Selection_Changed(SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>.VirtualNode item, BuildRequest3[] props)
	{
		if ((object)item == _Selection?.b)
			UpdateMenu();
	}

	/// <summary>
	/// The folder handler has priority, so any command it accepts never reaches the partition
	/// handler.
	/// </summary>
	private class SpiffsCommandHandler : PartitionItem.PartitionCommandHandler
	{
		readonly ProjectItemNode4<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>.ContextMenuHandler _FolderHandler;

		public SpiffsCommandHandler(SpiffsPartitionItem owner) : base(owner)
		{
			_FolderHandler = new ProjectItemNode4<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>.ContextMenuHandler(owner);
		}

		public override void HandleCommand(CommandContext targetWindow, object uiArguments)
		{
			if (_FolderHandler.CanExecuteCommand(uiArguments) == true)
			{
				_FolderHandler.ExecuteCommand(targetWindow, uiArguments);
				return;
			}
			base.HandleCommand(targetWindow, uiArguments);
		}

		public override bool? QueryCommandState(object id)
		{
			if (_FolderHandler.CanExecuteCommand(id) == true)
				return true;
			return base.QueryCommandState(id);
		}
	}

	public class BrowseObject : PartitionItem.BrowseObject
	{
		readonly SpiffsPartitionItem _Item;

		public BrowseObject(SpiffsPartitionItem item) : base(item)
		{
			_Item = item;
		}
		[PropertyDisplay("FS Directory", null)]
		public string SourceDir
		{
			get
			{
				return _Item.GetSourceDirectory();
			}
			set
			{
				ConfigReader v = _Item.Project.EditManager.GetTargetPropertyList(_Item._Selection.Project);
				string baseDir = _Item.Project.GetTargetName(_Item._Selection.Project, null, false);
				// Stores the path relative to the target's directory with forward slashes; for
				// example, base C:\p and value C:\p\data\img gives data/img.
				string rel = PathUtils.GetRelativePath(baseDir, value, false).Replace('\\', '/');
				ConfigValueParser.SetString(v.GetProperty("spiffs.source", true), rel);
			}
		}
		[PropertyDisplay("Program Automatically", null)]
		public bool ProgramAutomatically
		{
			get
			{
				ConfigReader v = _Item.Project.EditManager.GetTargetPropertyList(_Item._Selection.Project);
				var opts = ConfigValueParser.GetList(v.GetProperty("spiffs.options", true));
				return opts.Contains(FLASH_IN_PROJECT);
			}
			set
			{
				ConfigReader v = _Item.Project.EditManager.GetTargetPropertyList(_Item._Selection.Project);
				// A property that is not a list throws. Removal first looks the option up, so an
				// absent option is left alone.
				ArgumentModel.ICommandSet list = v.GetProperty("spiffs.options", true) as ArgumentModel.ICommandSet ?? throw new Exception("Not a list property");
				if (value)
				{
					ConfigValueParser.AddValues(list, new string[] { FLASH_IN_PROJECT });
					return;
				}
				ArgumentModel.INamed entry = list.Commands.FirstOrDefault(t => t.Title == FLASH_IN_PROJECT);
				if (entry != null)
					ConfigValueParser.RemoveValue(list, entry.Title);
			}
		}
	}
}
