/*
 * Shows an embedded resource file of a CMake project as a tree node. The node wraps a
 * SourceFileEntry2, and MatchesSource takes a new entry and derives path, label and icon from it.
 * LinkedFile tells a resource backed by a linked target's output apart from a plain file. Removal
 * and renaming go through the project's edit manager on the entry's target, and the nested handler
 * opens the resource, its header or its symbol.
 */
using System.IO;
using MeldeTia.Tools;

class EmbeddedResourceItem : ProjectItemNode, ITargetHolder<ProjectModel.BuildTarget>, IBrowsable
{
	private SourceFileEntry2 resource;

	public SourceFileEntry2 Resource
	{
		get
		{
			return resource;
		}
		private set
		{
			resource = value;
		}
	}
	public EmbeddedResourceItem(EmbeddedCMakeProject project, SourceFileEntry2 entry) : base(project, false)
	{
		this.Resource = entry;
		// Resource is assigned first, then MatchesSource assigns it again from the same entry and
		// fills in the path and the label.
		MatchesSource(entry);
		Metadata = ProjectHost.ImageIndex.File_Generic;
		Context = new ResourceCommandHandler(this);
	}

	public ProjectModel.BuildTarget Target
	{
		get
		{
			return Resource.Target;
		}
	}

	public ProjectModel.BuildTarget LinkedFile
	{
		get
		{
			// Non-null only when the entry's target is hosted by a LinkedConfiguration. In that
			// case Kind, Toolchain, the label and the icon switch to the linked variant.
			return (Resource?.Target?.Host as ProjectConfigurations.LinkedConfiguration)?.LinkedFile;
		}
	}

	public override bool MatchesSource(object source)
	{
		if (source is SourceFileEntry2 entry)
		{
			this.Resource = entry;

			// entry.FullPath is the full file path. The second argument is derived from it through
			// PathUtils.NormalizePath.
			this.ItemPath = new FilePath(entry.FullPath, PathUtils.NormalizePath(entry.FullPath), false);

			if (LinkedFile != null)
			{
				// A linked resource is labelled with the linked target's name, and the
				// display-mode setting is ignored.
				this.ShortName = LinkedFile.Info.name;
				this.Metadata = ProjectHost.ImageIndex.File_Application;
			}
			else
			{
				this.Metadata = ProjectHost.ImageIndex.File_Generic;

				// A display mode of 0 shows the resource name. Any other value shows the file name.
				if (HostHelpers.AppServices.AppSettings.CMake.ResourceDisplayMode == 0)
				{
					this.ShortName = entry.Name;
				}
				else
				{
					this.ShortName = entry.FileName;
				}
			}

			return true;
		}

		// Any other source is rejected and the current entry stays in place.
		return false;
	}

	public ConfigureResult Kind
	{
		get
		{
			if (LinkedFile == null)
			{
				return ConfigureResult.d;
			}
			else
			{
				return ConfigureResult.e;
			}
		}
	}

	public string Items { get { return this.Resource.Name; } }

	public void RemoveResource(bool deleteFile)
	{
		// The target is removed before the file is deleted, and the file is touched only when
		// deleteFile is true. File.Delete does not fail when the file is already missing.
		Project.EditManager.RemoveTarget(Resource?.Target, false);
		if (deleteFile)
		{
			File.Delete(Resource.FullPath);
		}
	}

	/// <summary>
	/// True for plain resources and false for linked ones, mirroring Kind.
	/// </summary>
	public bool Toolchain { get { return LinkedFile == null; } }

	public override bool Validate2()
	{
		return false;
	}

	public void Rename(string newName)
	{
		Project.EditManager.RenameTarget(Resource?.Target, newName);
	}
	/// <summary>
	/// Renaming is done entirely in Rename through the edit manager, so nothing remains to do here.
	/// </summary>
	public void NotifyRenamed(string newName) { }
	public override BrowseObjectBase Validate()
	{
		return new ItemSet(new BrowseObject(this), Label, "Resource Properties")
		{
			Entries = Project.EditManager.Resolve(this, null, out _)
		};
	}
	public class BrowseObject
	{
		private readonly EmbeddedResourceItem _Item;

		public BrowseObject(EmbeddedResourceItem embeddedResourceItem)
		{
			_Item = embeddedResourceItem;
		}

		public string Path { get { return _Item.Resource?.FullPath; } }
		public string Name { get { return _Item.Resource?.Name; } }
		public string ResourceHeader { get { return _Item.Resource?.HeaderFile; } }
		public string Section { get { return _Item.Resource?.Section; } }
	}

	private class ResourceCommandHandler : CommandHandlerBase
	{
		private readonly EmbeddedResourceItem item;

		public ResourceCommandHandler(EmbeddedResourceItem item)
		{
			this.item = item;
		}

		public object CommandId { get { return global::CommandId.ResourceItemMenu; } }

		public void HandleCommand(CommandContext context, object command)
		{
			if (command is global::CommandId)
			{
				global::CommandId id = (global::CommandId)command;
				switch (id)
				{
					case global::CommandId.NavigateToResourceHeader:
						{
							HostHelpers.AppServices.ProjectRegistry.OpenFile(PathUtils.NormalizePath(this.item.Resource.HeaderFile), -1, -1, ExportFlags.b);
							break;
						}
					case global::CommandId.NavigateToResourceSymbol:
						{
							// The message appears only when a symbol navigator is available and
							// cannot find the resource name. With no navigator the command does
							// nothing.
							if (HostHelpers.AppServices.ProjectRegistry.InvokeCommand(AnnotationCommandIds.b) is ISymbolNavigator navigator && !navigator.NavigateToSymbol(this.item.Resource.Name))
							{
								MessageDialogs.ShowInfo("Could not find the '" + this.item.Resource.Name + "' symbol in the project output. Make sure the code explicitly uses the resource, or enable the 'Link When not Used' option.", new object[0]);
							}
							break;
						}
				}
			}
			else if (command is ResultCode code)
			{
				if (code == ResultCode.Open)
				{
					this.item.Project.OpenFile(new SourcedPath(this.item.Resource?.FullPath), true);
				}
			}
		}

		/// <summary>
		/// These commands are claimed whether or not the entry has a header file. Null leaves every
		/// other command to other handlers.
		/// </summary>
		public bool? QueryCommandState(object command)
		{
			if (command is global::CommandId id)
			{
				switch (id)
				{
					case global::CommandId.NavigateToResourceHeader:
					case global::CommandId.NavigateToResourceSymbol:
						return true;
				}
			}
			else if (command is ResultCode code)
			{
				if (code == ResultCode.Open)
				{
					return true;
				}
			}

			return null;
		}
	}
}
