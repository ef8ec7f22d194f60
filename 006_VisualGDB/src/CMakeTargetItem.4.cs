/*
 * Represents a CMake target as a tree node built on the generic target node. File deletion and
 * renaming are handed to CMakeProject, and renaming an executable target also uploads its binary.
 * GetRemovalState allows an action only when the selection refers to this node's own target.
 */
using static CMakeServerClient.Message.Reply;
using System.Collections.Generic;
using System.Linq;

class CMakeTargetItem : TargetItemBase<CMakeProject, ProjectHost.ImageIndex, CodeModel.Target>, IBrowseItem
{
    public CMakeTargetItem(CMakeProject project, SourceNodeBase<CMakeProject, ProjectHost.ImageIndex, CodeModel.Target>.FileNode entry, OwnerInfo owner) : base(project, entry, owner)
    {
    }

    /// <summary>
    /// A target counts as valid only while the project still has a backing item for its entry.
    /// </summary>
    protected override bool IsTargetValid => Project.HasBackingItem(Entry);

    protected override FileOperation CreateTargetInfo(SourceNodeBase<CMakeProject, ProjectHost.ImageIndex, CodeModel.Target>.FileNode entry)
    {
        return Project.DeleteSourceFile(entry);
    }

    protected override FileOperation CreateOwner(SourceNodeBase<CMakeProject, ProjectHost.ImageIndex, CodeModel.Target>.FileNode entry, string newName)
    {
        return Project.RenameSourceFile(entry, newName);
    }

    public override void OnRename(string newName)
    {
        // The base rename runs first, and only then, if the item is an ExecutableTarget, is the
        // binary uploaded.
        base.OnRename(newName);
        if ((object)Entry.Item is ExecutableTarget)
            Project.UploadBinary(this);
    }

    public NodeState GetRemovalState(IEnumerable<IBrowseItem> sourceItems)
    {
        if (Entry.Item == null)
            return NodeState.Invalid;

        // Any selected item that is not a CMakeTargetItem, or whose source item is a different
        // instance, makes the state Invalid. An empty selection passes this check, as does one
        // holding only this target.
        if (sourceItems.FirstOrDefault(item => !ReferenceEquals((item as CMakeTargetItem)?.Source?.Item, Entry.Item)) != null)
            return NodeState.Invalid;

        return NodeState.SupportsAddFilesFromDisk;
    }
}
