/*
 * Shows the in-tree module list under a fixed path. Its children are grouped by path, from an
 * empty base path, when GroupModulesByPaths is set.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using BuildTarget = BuildRequest3;

class ModulesNode : KernelChildNode<ModuleList>
{
    public ModulesNode(LinuxKernelProject a, ModuleList b) : base(a, "Modules", Icons.ImageIndex.Folder_Packages_Closed, Icons.ImageIndex.Folder_Packages_Open, b)
    {
        k = new FilePath("vkrnl://in_tree_modules");
    }

    protected override string GetTitle(ModuleList a) { return "In-tree Modules"; }

    protected override IEnumerable<BuildTarget> GetChildren(ModuleList a)
    {
        return z(ayv.ModeSettings.GroupModulesByPaths, "", a.a.a.Cast<BuildTarget>(), ayu?.a, true);
    }
}
