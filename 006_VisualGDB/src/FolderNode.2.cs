/*
 * Shows a folder in the kernel project tree with closed and open folder icons, and attaches a
 * command handler only when the tree info's b is set. That handler runs the makefile or command
 * action on the folder's combined path, and then always passes the command on to the base handler
 * as well.
 */
using System.Xml.Serialization;

using TreeNodeInfo = ProjectTree<LinuxKernelProject, Icons.ImageIndex, ProjectNode>.TreeNodeInfo;
using MeldeTia.Tools;

class FolderNode : FolderNodeBase<LinuxKernelProject, Icons.ImageIndex, ProjectNode>
{
    public FolderNode(LinuxKernelProject a, TreeNodeInfo b, ConfigNodeFactory c) : base(a, b, c, Icons.ImageIndex.Folder_Normal_Closed, Icons.ImageIndex.Folder_Normal_Open)
    { }

    protected override void DisplayPath(TreeNodeInfo a)
    {
        k = ayv.t(a.d);

        // Without a node in a.b the folder gets no handler, so b1 and f1 are cleared and nothing
        // from an earlier call is left in them.
        if (a.b != null)
        {
            b1 = f1 = new FolderCommandHandler(ayv, a.b, a.e);
        }
        else b1 = f1 = null;
    }

    class FolderCommandHandler : ItemCommandHandler<LinuxKernelProject, ProjectNode>
    {
        public FolderCommandHandler(LinuxKernelProject c, ProjectNode b, string a = null) : base(c, b, a) { }

        string FolderPath { get { return PathHelper.Combine(h?.f, c); } }

        public override void HandleCommand(CommandContext a, object b)
        {
            switch (b as CommandId2?)
            {
                case CommandId2.OpenMakefile:
                    ayx.RunMakefile(FolderPath);
                    break;
                case CommandId2.RunCommand:
                    ayx.ExecuteCommand(FolderPath);
                    break;
            }

            base.HandleCommand(a, b);
        }

        public override bool? QueryState(object a)
        {
            // OpenMakefile is claimed only for plain or module-list nodes and otherwise falls
            // through to the base state. RunCommand is always enabled.
            bool v0s = h is ProjectNode.PlainItem || h is ProjectNode.ModuleListItem;

            switch (a as CommandId2?)
            {
                case CommandId2.OpenMakefile: if (v0s) return true; break;
                case CommandId2.RunCommand: return true;
            }

            return base.QueryState(a);
        }
    }
}
