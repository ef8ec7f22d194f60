using System.Collections.Generic;
using System.Linq;
using CMakeIcons = ProjectHost;

/// <summary>
/// Tree node for a CMake target; removing or renaming children is passed on to the project
/// instance.
/// </summary>
class CMakeTargetItem : ProjectNodeBase<CMakeProject, CMakeIcons.ImageIndex, CMakeServerClient.Message.Reply.CodeModel.Target>, IProjectNode
{
    public CMakeTargetItem(CMakeProject instance, SourceNodeBase<CMakeProject, CMakeIcons.ImageIndex, CMakeServerClient.Message.Reply.CodeModel.Target>.FileNode descriptor, HandlerFactory handlerFactory)
        : base(instance, descriptor, handlerFactory)
    {
    }

    protected override bool IsAvailable => Instance.HasTarget(Item);

    protected override FileOperation CreateChildren(SourceNodeBase<CMakeProject, CMakeIcons.ImageIndex, CMakeServerClient.Message.Reply.CodeModel.Target>.FileNode descriptor)
    {
        return Instance.DeleteSourceFile(descriptor);
    }

    protected override FileOperation CreateNamedChild(SourceNodeBase<CMakeProject, CMakeIcons.ImageIndex, CMakeServerClient.Message.Reply.CodeModel.Target>.FileNode descriptor, string name)
    {
        return Instance.RenameSourceFile(descriptor, name);
    }

    public override void OnNameChanged(string name)
    {
        base.OnNameChanged(name);
        // Only targets in a CMake files group upload and refresh after a rename; other groups
        // change only the tree.
        if (Item.Group is CMakeFilesGroup)
            Instance.UploadAndRefresh(this);
    }

    public DropEffect GetDropEffect(IEnumerable<IProjectNode> items)
    {
        // A target that belongs to no group cannot take drops.
        if (Item.Group == null)
            return DropEffect.None;
        if (items.FirstOrDefault(IsFromOtherGroup) != null)
            return DropEffect.None;
        return DropEffect.Move;
    }

    bool IsFromOtherGroup(IProjectNode node)
    {
        // An item that is not a CMake target has a null group, so it counts as another group
        // unless this target's group is also null, which was already turned away above.
        return !ReferenceEquals((node as CMakeTargetItem)?.Descriptor?.Group, Item.Group);
    }
}
