/*
 * Maps each build tree item to the tree node that displays it, so kernel project trees can create
 * their child items.
 */
using VisualGDB.Backend.Subsystems.IDELevelProjectBase;
using BuildTarget = BuildRequest3;

#nullable enable

internal class ConfigNodeFactory
{
    public IChildItem? Create(LinuxKernelProject a, BuildTarget b)
    {
        // Checks run in order and the first type that matches wins, so an item matching two listed
        // types gets the earlier node. An item of no listed type yields null. The false flag sets
        // these KernelItems apart from the root KernelItem, which UpdateState builds with true.
        var node = b as ProjectNode;
        if (node != null)
            return new KernelItem(a, node, false);
        else if (b is ProjectTree<LinuxKernelProject, Icons.ImageIndex, ProjectNode>.TreeFileItem file)
            return new SourceNode(a, file, this);
        else if (b is ProjectTree<LinuxKernelProject, Icons.ImageIndex, ProjectNode>.SourceGroup group)
            return new ConfigFolderNode(a, group, this);
        else if (b is ProjectTree<LinuxKernelProject, Icons.ImageIndex, ProjectNode>.TreeNodeInfo info)
            return new FolderNode(a, info, this);
        else if (b is KernelReferences references)
            return new ReferencesNode(a, references);
        else if (b is ModuleList modules)
            return new ModulesNode(a, modules);
        else if (b is KernelInfo kernel)
            return new KernelReleaseNode(a, kernel);
        return null;
    }
}
