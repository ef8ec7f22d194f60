/*
 * Wraps a source file in the kernel tree and forwards its create, rename and activity queries to
 * the project. After a path change, the file is uploaded when the project reports it as a makefile
 * node. The command handler passes the file's extension to the makefile or command runner.
 */
using System.Xml.Serialization;

using TreeFileItem = ProjectTree<LinuxKernelProject, Icons.ImageIndex, ProjectNode>.TreeFileItem;
using MeldeTia.Tools;

partial class SourceNode : FileNodeBase<LinuxKernelProject, Icons.ImageIndex, ProjectNode>
{
    public SourceNode(LinuxKernelProject a, TreeFileItem b, ConfigNodeFactory c) : base(a, b, c)
    {
        b1 = new SourceCommandHandler(this);
    }

    public override void OnPathChanged(string a)
    {
        base.OnPathChanged(a);
        // The base handling runs first, and the upload happens only for makefile nodes.
        if (LinuxKernelProject.IsMakefileNode(g))
            ayv.UploadFile(g);
    }

    protected override bool IsActive { get { return ayv.HasParent(g); } }

    protected override TreeNode CreateNode(TreeFileItem a)
    {
        return ayv.DeleteSource(a);
    }

    protected override TreeNode CreateNodeFor(TreeFileItem a, string b)
    {
        return ayv.RenameSource(a, b);
    }

    partial class SourceCommandHandler : CommandHandlerBase
    {
        public SourceCommandHandler(SourceNode a) { _Node = a; }

        public int Priority { get { return 0; } }

        public void HandleCommand(CommandContext b, object a)
        {
            switch (a as CommandId2?)
            {
                case CommandId2.c: _Node.ayv.RunMakefile(PathHelper.GetExtension(_Node.f.m)); break;
                case CommandId2.g: _Node.ayv.ExecuteCommand(PathHelper.GetExtension(_Node.f.m)); break;
            }
        }

        public bool? QueryCommandState(object a)
        {
            // The owning item is read through f.l. If that is not a KernelItem, node is null and
            // command c stays unclaimed, while g is always enabled.
            var node = (_Node.f.l as KernelItem)?._Node;
            bool canRun = node is ProjectNode.PlainItem || node is ProjectNode.ModuleListItem;

            switch (a as CommandId2?)
            {
                case CommandId2.c: if (canRun) return true; break;
                case CommandId2.g: return true;
            }

            return null;
        }
    }
}
