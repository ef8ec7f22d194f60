/*
 * Provides underscore-joining helpers over a toolchain descriptor, and a generic tree node that
 * presents one folder, backed by a VirtualNode, with a context menu. The node binds itself to its
 * VirtualNode through MatchesSource, which moves the Changed subscription onto the new node,
 * resolves the item path and display name, and rebuilds the children list. The nested
 * ContextMenuHandler creates subfolders and files, or copies chosen files, into the folder path it
 * reads from its owner's StatusText, then calls the owner's Refresh. Refresh hands the node back
 * to the project through AddLocalLocation.
 */
using System.IO;
using VisualGDB.Common_GUI.WPF;
using Microsoft.Win32;
using MeldeTia.Tools;

public static class ExtensionsJoin
{
	/// <summary>
	/// Returns null for a null descriptor; otherwise it adds a leading underscore, so ("a", "b") is
	/// transformed as "_a_b", while the other three helpers pass "a_b".
	/// </summary>
	public static string JoinSurrounded(this IToolchainDescriptor tree, string part1, string part2)
	{
		if(tree == null)
			return null;
		return tree.Transform("_" + part1 + "_" + part2);
	}
	public static string JoinPrefixed(this IToolchainDescriptor tree, string prefix, string suffix)
	{
		if(tree == null)
			return null;
		return tree.Transform(prefix + "_" + suffix);
	}
	public static string JoinSuffixed(this IToolchainDescriptor d, string basis, string purpose)
	{
		if(d == null)
			return null;
		return d.Transform(basis + "_" + purpose);
	}
	public static string JoinPair(this IToolchainDescriptor tree, string prefix, string suffix)
	{
		if(tree == null)
			return null;
		return tree.Transform(prefix + "_" + suffix);
	}
}

class ProjectItemNode4<_ProjectType, _IconIndexType, _TargetType> : SourceNodeBase<_ProjectType, _IconIndexType, _TargetType>, IBrowsable, IStatusSource where _IconIndexType : struct where _TargetType : INamedResource where _ProjectType : ProjectBase
{
	SourceNodeBase<_ProjectType, _IconIndexType, _TargetType>.VirtualNode _Node;
	protected SourceNodeBase<_ProjectType, _IconIndexType, _TargetType>.VirtualNode Node { get { return _Node; } private set { _Node = value; } }
	/// <summary>
	/// Browse while IsBusy holds, otherwise ExposeAsFolder.
	/// </summary>
	public virtual ConfigureResult ItemType { get { if(IsBusy) return ConfigureResult.Browse; else return ConfigureResult.ExposeAsFolder; } }
	public string Items => Label;
	public bool Toolchain { get { return IsBusy; } }
	/// <summary>
	/// True exactly when the project has no RemoteFileSystem; this gates Subfolder, AddNewItem,
	/// AddExistingItem and ExplorerLocation in the handler, as well as OpenInExplorer.
	/// </summary>
	public bool IsBusy { get { return Project.RemoteFileSystem == null; } }
	public string StatusText { get { return Node.PathInfo.FullPath; } }

	public ProjectItemNode4(_ProjectType project, IProjectBuilder<_ProjectType> store, SourceNodeBase<_ProjectType, _IconIndexType, _TargetType>.VirtualNode data, _IconIndexType smallIcon, _IconIndexType bigIcon) : base(project, store, true)
	{
		Node = data;

		// A custom icon is used alone; without one, the big icon becomes Metadata and the small
		// one ExpandedIconIndex.
		if (data.CustomIcon.HasValue)
			Metadata = data.CustomIcon.Value;
		else
		{
			Metadata = bigIcon;
			ExpandedIconIndex = smallIcon;
		}

		// Called after Node is set so the Changed subscription, ItemPath, ShortName and children
		// are all set up through the same path that rebinding uses.
		MatchesSource(Node);
		Context = new ContextMenuHandler(this);
	}

	public override bool MatchesSource(object data)
	{
		// Unhooks the previous node first, so repeated calls such as the one in Rename do not
		// stack handlers; a non-VirtualNode argument returns false after this unhook and leaves
		// Node as it was.
		if (Node != null)
			Node.Changed -= OnDataUpdated;

		VirtualNode nd = data as VirtualNode;
		if (nd == null)
			return false;

		_Node = nd;
		if (Node != null)
			Node.Changed += OnDataUpdated;

		// The provider, when present, may rewrite both the path and the label by ref before they
		// are stored.
		FilePath rn = Project.GetFilePath(nd.PathInfo.FullPath);
		string rn2 = nd.Label;
		nd.Provider?.Resolve(nd, ref rn, ref rn2);
		ItemPath = rn;
		ShortName = rn2;
		UpdateChildren(GetExtraFiles(Node));
		return true;
	}

	protected virtual BuildRequest3[] GetExtraFiles(VirtualNode data)
	{
		// A null Children array is treated as empty.
		return data.Children ?? new BuildRequest3[0];
	}

	private void OnDataUpdated(VirtualNode property, BuildRequest3[] ap)
	{
		// Reference comparison drops events from any node other than the currently bound one.
		if ((object)property != (object)Node)
			return;
		UpdateChildren(GetExtraFiles(property));
	}

	public override BrowseObjectBase Validate()
	{
		return new ItemSet(new BrowseObject(this), Label, "Folder Properties");
	}

	public virtual void OpenInExplorer(bool explicitAction)
	{
		// Acts only when both IsBusy and explicitAction are true: it deletes the directory at the
		// node's full path and re-adds the parent, if any, as a local location.
		if (!IsBusy || !explicitAction)
			return;
		PackageDownloader.DeleteDirectory(Node.PathInfo.FullPath);
		if(Node.Parent != null)
			Project.AddLocalLocation<_ProjectType, _IconIndexType, _TargetType>(Node.Parent, false);
	}

	public virtual void Rename(string rawName)
	{
		// Moves the directory to a sibling with the new name before renaming the node, so if
		// Directory.Move throws, the node keeps its old name; MatchesSource then recomputes
		// ItemPath and ShortName.
		string newPath = PathHelper.GetSiblingPath(Node.PathInfo.FullPath, rawName);
		Directory.Move(Node.PathInfo.FullPath, newPath);
		Node.SetFileName(rawName);
		MatchesSource(Node);
		Refresh();
	}
	public void Refresh()
	{
		Project.AddLocalLocation<_ProjectType, _IconIndexType, _TargetType>(Node, false);

	}

	public void OnPathChanged(string commandLine)
	{
	}

	public class BrowseObject
	{
		private ProjectItemNode4<_ProjectType, _IconIndexType, _TargetType> _Item;

		public BrowseObject(ProjectItemNode4<_ProjectType, _IconIndexType, _TargetType> sourceFileItem)
		{
			_Item = sourceFileItem;
		}
		public string Path { get { return _Item.Node.PathInfo.FullPath; } }
	}

	public class ContextMenuHandler : CommandHandlerBase
	{
		protected enum NewItemKind
		{
			File2,
			Folder
		}

		/// <summary>
		/// Supplies the target folder through StatusText and receives Refresh and IsBusy queries.
		/// </summary>
		IStatusSource _Owner;

		public ContextMenuHandler(IStatusSource owner)
		{
			_Owner = owner;
		}

		public object ImageKey { get { return RegisterId.FolderImage; } }

		protected virtual string PromptForNewFileName(out string fileName)
		{
			fileName = null;
			// A cancelled prompt returns null; otherwise the entered name is combined with the
			// owner's folder path.
			var res = StringInputWindow.Run("Enter New File Name", "Please enter the name of the file to create", "Name:", "file.txt");
			if (res == null)
				return null;
			return Path.Combine(_Owner.StatusText, res);
		}

		protected virtual string[] PromptForFilesToCopy()
		{
			OpenFileDialog dlg = new OpenFileDialog ();
			dlg.Title = "Select Files To Copy";
			dlg.Filter = "All Files|*.*";
			dlg.Multiselect = true;
			// ShowDialog returns bool?, so only an explicit true yields the selected files.
			if(dlg.ShowDialog() == true)
				return dlg.FileNames;
			return null;
		}

		public virtual void ExecuteCommand (CommandContext item, object optionalParameters)
		{
			// Dispatches on the parameter's type: RegisterId and ResultCode values are handled,
			// and anything else is ignored.
			if (optionalParameters is RegisterId)
			{
				RegisterId cma = (RegisterId)optionalParameters;
				switch (cma)
				{
					case RegisterId.Refresh:
						_Owner.Refresh();
						break;
					case RegisterId.Subfolder:
						var name = StringInputWindow.Run ("Enter Folder Name", "Please enter the name of the folder to create", "Name:", "New Folder");
						if (name != null)
						{
							Directory.CreateDirectory(Path.Combine(_Owner.StatusText, name));
							OnItemsAdded(NewItemKind.Folder, name);
						}
						break;
				}
			}
			else if (optionalParameters is ResultCode)
			{
				ResultCode cma = (ResultCode)optionalParameters;
				switch (cma)
				{
					case ResultCode.AddNewItem:
						string fn;
						var contents = PromptForNewFileName(out fn);
						if (contents != null)
						{
							// Declining the overwrite prompt abandons the whole command.
							if (File.Exists(contents) && !MessageDialogs.AskYesNo("Overwrite " + contents + "?", new object[0]))
								return;
							// Creates any intermediate folders, so an entered name such as
							// "src/a.txt" produces the src subfolder first.
							Directory.CreateDirectory(Path.GetDirectoryName(contents));
							File.WriteAllText(contents, fn);
							OnItemsAdded(NewItemKind.File2, Path.GetFileName(contents));
							HostHelpers.AppServices.ProjectRegistry.OpenFile(contents, -1, -1, ExportFlags.LikelyText);
						}
						break;
					case ResultCode.AddExistingItem:
						CopyFilesIntoFolder();
						break;
				}
			}
		}

		protected virtual void OnItemsAdded (NewItemKind addInstruction, params string[] names)
		{
			_Owner.Refresh();
		}

		protected virtual void CopyFilesIntoFolder()
		{
			var targets = PromptForFilesToCopy();
			if (targets != null)
			{
				foreach (var t in targets)
				{
					string target = Path.Combine(_Owner.StatusText, Path.GetFileName(t));
					// Declining skips only this file; after a confirmation the copy overwrites,
					// and Refresh runs once after the loop.
					if (File.Exists(target) && !MessageDialogs.AskYesNo("Overwrite " + target + "?", new object[0]))
						continue;
					File.Copy(t, target, true);
				}
				_Owner.Refresh();
			}
		}

		public virtual bool? CanExecuteCommand (object action)
		{
			// Returns null for command types it does not know, as opposed to false for unknown
			// values of a known type.
			if (action is RegisterId)
			{
				RegisterId cma = (RegisterId)action;
				switch (cma)
				{
					case RegisterId.Refresh:
						return true;
					case RegisterId.Subfolder:
						return _Owner.IsBusy;
					default:
						return false;
				}
			}
			else if (action is ResultCode)
			{
				ResultCode cma = (ResultCode)action;
				switch (cma)
				{
					case ResultCode.ExplorerLocation:
					case ResultCode.AddNewItem:
					case ResultCode.AddExistingItem:
						return IsUnlinkedItem;
					default:
						return false;
				}
			}
			return null;
		}

		protected virtual bool IsUnlinkedItem { get { return _Owner.IsBusy; } }

		/// <summary>
		/// Explicit interface members route the base handler's calls to the public virtual methods,
		/// so overrides of those methods take effect.
		/// </summary>
		void CommandHandlerBase.HandleCommand(CommandContext context, object command) => ExecuteCommand(context, command);

		bool? CommandHandlerBase.QueryCommandState(object command) => CanExecuteCommand(command);
	}
}
