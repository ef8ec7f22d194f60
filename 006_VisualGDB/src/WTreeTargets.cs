/*
 * Supplies three folder node types for target trees, each fixing filter or normal folder icons on
 * its generic base. VirtualFolderItem reports state b when an existing item does not belong to the
 * backend's target, and state d otherwise. ProxyFolderItem and ChildFolderItem reset their
 * selection and drag callbacks each time their children are rebuilt. Both callbacks share one
 * handler object.
 */
using System.Collections.Generic;
using System.Linq;
using Dravidor;
using VisualGDB.Backend.AdvancedProjectHelpers;
using v01 = CMakeServerClient;

class VirtualFolderItem : na<ze1, ProjectHost.ImageIndex, v01.Message.Reply.CodeModel.Target>
{
	public VirtualFolderItem(ze1 owner, VirtualSourceFolder.BackendObject<ze1, ProjectHost.ImageIndex, v01.Message.Reply.CodeModel.Target> backend, bw2<ze1> context) : base(owner, backend, context, ProjectHost.ImageIndex.Folder_Filter_Closed, ProjectHost.ImageIndex.Folder_Filter_Open)
	{
	}

	public override kg ComputeState(IEnumerable<ISketchTab> existingItems)
	{
		var target = Backend.Target;
		// Any item that is not a record, whose Item is not a qj1, or whose Target is not this
		// backend's target by reference yields b. An empty sequence yields d.
		if(existingItems.FirstOrDefault(i => !ReferenceEquals(((i as SourceNodeBase<ze1, ProjectHost.ImageIndex, v01.Message.Reply.CodeModel.Target>.TreeItemRecord)?.Item as qj1)?.Target, target))!=null)
			return kg.b;
		return kg.d;
	}
}

class ProxyFolderItem: p01<ze1, ProjectHost.ImageIndex, v01.Message.Reply.CodeModel.Target>
{
	public ProxyFolderItem(ze1 owner, SourceNodeBase<ze1, ProjectHost.ImageIndex, v01.Message.Reply.CodeModel.Target>.FilterCategoryNode item, kv2 faultChecker) : base(owner, item, faultChecker, ProjectHost.ImageIndex.Folder_Filter_Closed, ProjectHost.ImageIndex.Folder_Filter_Open)
	{
	}

	protected override void RebuildChildren(SourceNodeBase<ze1, ProjectHost.ImageIndex, v01.Message.Reply.CodeModel.Target>.FilterCategoryNode b)
	{
		if (b.Item != null)
		{
			// The proxy's handler gets no context and reuses this node's image list.
			var handler = new ItemCommandHandler<ze1, v01.Message.Reply.CodeModel.Target>(_owner, b.Item, null) { ParentImageList = ImageList };
			_SelectionCallback = handler;
			_DragCallback = handler;
		}
		else
		{
			// Without an item there is nothing to delegate to, so both callbacks are cleared.
			_SelectionCallback = null;
			_DragCallback = null;
		}
	}
}

class ChildFolderItem : wx1<ze1, ProjectHost.ImageIndex, v01.Message.Reply.CodeModel.Target>
{
	public ChildFolderItem(ze1 owner, SourceNodeBase<ze1, ProjectHost.ImageIndex, v01.Message.Reply.CodeModel.Target>.FolderGroupNode target, kv2 faultChecker) : base(owner, target, faultChecker, ProjectHost.ImageIndex.Folder_Normal_Closed, ProjectHost.ImageIndex.Folder_Normal_Open)
	{
	}

	protected override void RebuildChildren(SourceNodeBase<ze1, ProjectHost.ImageIndex, v01.Message.Reply.CodeModel.Target>.FolderGroupNode b)
	{
		// The access path is refreshed first because the redirection branch below is built from
		// it.
		AccessStrategy = _owner.GetItemPath(b.Path);

		if (b.Item != null)
		{
			var handler = new ItemCommandHandler<ze1, v01.Message.Reply.CodeModel.Target>(_owner, b.Item, b.Context);
			_SelectionCallback = handler;
			_DragCallback = handler;
		}
		else if (b.Children.FirstOrDefault(r => r is v01.Message.Reply.CodeModel.Target ) != null)
		{
			// A folder with no item of its own but with a target among its children sends
			// selection and dragging to e91, built from this folder's access path.
			var redirection = new e91(_owner, AccessStrategy);
			_SelectionCallback = redirection;
			_DragCallback = redirection;
		}
		else
		{
			_SelectionCallback = null;
			_DragCallback = null;
		}
	}
}
