/*
 * Source file node inside a CMake target. It can be edited only while the project still knows the
 * target. Delete and rename are turned into FileOperations by the CMakeProject. A rename in a
 * CMakeFilesGroup category is also uploaded and refreshed.
 */
using System.Collections.Generic;
using System.Linq;
using CMakeIcons = ProjectHost;

class CMakeServerSourceFileItem : SourceFileItemBase<CMakeProject, CMakeIcons.ImageIndex, CMakeServerClient.Message.Reply.CodeModel.Target>
{
    public CMakeServerSourceFileItem(CMakeProject instance, SourceNodeBase<CMakeProject, CMakeIcons.ImageIndex, CMakeServerClient.Message.Reply.CodeModel.Target>.FileNode descriptor, HandlerFactory handlerFactory)
        : base(instance, descriptor, handlerFactory)
    {
    }

    protected override bool CanEdit => Project.HasTarget(Item);

    protected override FileOperation PrepareDelete(SourceNodeBase<CMakeProject, CMakeIcons.ImageIndex, CMakeServerClient.Message.Reply.CodeModel.Target>.FileNode descriptor, bool permanent)
    {
        return Project.DeleteSourceFile(descriptor);
    }

    protected override FileOperation PrepareRename(SourceNodeBase<CMakeProject, CMakeIcons.ImageIndex, CMakeServerClient.Message.Reply.CodeModel.Target>.FileNode descriptor, string name)
    {
        return Project.RenameSourceFile(descriptor, name);
    }

    public override void OnRenamed(string name)
    {
        base.OnRenamed(name);
        if (Item.Category is CMakeFilesGroup)
            Project.UploadAndRefresh(this);
    }

    /// <summary>
    /// Move is allowed only when this node has a category and every dropped node is a source file
    /// item with the same category object. Any other node type counts as another group and blocks
    /// the drop.
    /// </summary>
    public DropEffect GetDropEffect(IEnumerable<IProjectNode> items)
    {
        if (Item.Category == null)
            return DropEffect.None;
        if (items.FirstOrDefault(IsFromOtherGroup) != null)
            return DropEffect.None;
        return DropEffect.Move;
    }

    bool IsFromOtherGroup(IProjectNode node)
    {
        // Categories are compared by reference, so two equal but distinct category objects count
        // as different groups.
        return !ReferenceEquals((node as CMakeServerSourceFileItem)?.Item?.Category, Item.Category);
    }
}
