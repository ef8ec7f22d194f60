/*
 * Shows a project source group as a filter folder in the kernel project tree, using closed and
 * open folder icons. It attaches a command handler only when the group supplies the data for one.
 */
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.IDELevelProjectBase;
using VisualGDB.LinuxKernel.Backend;

#nullable enable

internal class ConfigFolderNode : SourceFilterNode<LinuxKernelProject, Icons.ImageIndex, ProjectNode>
{
    public ConfigFolderNode(LinuxKernelProject a, ProjectTree<LinuxKernelProject, Icons.ImageIndex, ProjectNode>.SourceGroup b, ConfigNodeFactory c)
        : base(a, b, c, Icons.ImageIndex.Folder_Filter_Closed, Icons.ImageIndex.Folder_Filter_Open)
    {
    }

    protected override void b(ProjectTree<LinuxKernelProject, Icons.ImageIndex, ProjectNode>.SourceGroup a)
    {
        // Both handler fields are always set together, either to the same new handler or both to
        // null.
        if (a.f != null)
            b1 = f1 = new ItemCommandHandler<LinuxKernelProject, ProjectNode>(ayv, a.f, null);
        else
            b1 = f1 = null;
    }
}
