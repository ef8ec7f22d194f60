/*
 * Base for kernel project trees; it gives the project tree a new ConfigNodeFactory to build its
 * child items.
 */
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.IDELevelProjectBase;
using VisualGDB.LinuxKernel.Backend;

#nullable enable

internal abstract class ConfigTreeBase : ProjectTree<LinuxKernelProject, Icons.ImageIndex, ProjectNode>
{
    protected ConfigTreeBase(LinuxKernelProject a, bool b = true)
        : base(a, new ConfigNodeFactory(), b)
    {
    }
}
