/*
 * Shows where a symbol is used, as a tree. The hierarchy service supplies a use tree, root nodes
 * are built from it, and children come from usage cache entries. The button index is not
 * consulted, and there are no navigation actions. Callables, macros and global or local variables
 * are shown, and roots that are not callable get StepOut.
 */
using System;
using Microsoft.VisualStudio.TextManager.Interop;

internal class UsageTreeBrowser : TreeBrowserBase
{
    public UsageTreeBrowser(CompletionSession Controller, ExpansionHost Frame, IVsTextView TextView) : base(Controller, Frame, TextView) { }
    /// <summary>
    /// Null means this browser offers no navigation buttons.
    /// </summary>
    public override NavigationAction[] NavigationActions { get { return null; } }

    protected override void LoadHierarchy(out HierarchyResult extractedItem, out HierarchyNode[] rootNodes, out TreeNodeItem[] specialButtons)
    {
        extractedItem = HierarchyService.ExtractHierarchy(HierarchyKind.useTree, true);
        if (extractedItem.UseTree == null)
            throw new Exception("Failed to extract use tree");
        rootNodes = BuildRootNodes(extractedItem, out specialButtons);
    }

    protected override HierarchyNode[] GetTreeItems(uint rootId, int buttonIndex)
    {
        HierarchyEntry e;
        // A cached entry's children win. Without one, local children are used only in local-only
        // mode, and null is returned otherwise.
        if (HierarchyCache.Usages.Nodes.TryGetValue(rootId, out e))
            return e.Children;
        return HierarchyService.Package.Settings.Indexing.Search.TreeBrowserLocalOnlyMode ? HierarchyCache.Usages.GetLocalChildren(rootId) : null;
    }

    protected override bool ShouldShowItem(ItemInfo item)
    {
        var t = item.type;
        if (t == CursorKind.Macro ||
            t == CursorKind.GlobalVariable || t == CursorKind.LocalVariable ||
            CallHierarchyBrowser.IsCallable(item.type))
            return true;
        return false;
    }

    protected override TreeNodeFlags GetTreeFlags(int buttonIndex, TreeNodeItem rootNode)
    {
        var ret = TreeNodeFlags.ShowOnlyForComplexItems | TreeNodeFlags.Expanded | TreeNodeFlags.ShowToTheRight;
        // For a call node, StepOut is added when its kind is not callable. For a TreeNodeInfo,
        // StepOut is added only when its own options lack it. Any other root type gets no StepOut.
        if (rootNode is CallTreeNode)
        {
            if (!CallHierarchyBrowser.IsCallable((rootNode as CallTreeNode).type))
                ret |= TreeNodeFlags.StepOut;
        }
        else if (rootNode is TreeNodeInfo && ((rootNode as TreeNodeInfo).options & TreeNodeFlags.StepOut) == 0)
            ret |= TreeNodeFlags.StepOut;
        return ret;
    }

    /// <summary>
    /// Macros and variables default to StepOut. Callables do not.
    /// </summary>
    protected override TreeNodeFlags GetDefaultFlags(CursorKind u)
    {
        // Every non-callable kind takes this branch, including kinds the item filter would hide.
        if (!CallHierarchyBrowser.IsCallable(u))
            return TreeNodeFlags.ShowOnlyForComplexItems | TreeNodeFlags.Expanded | TreeNodeFlags.ShowToTheRight | TreeNodeFlags.StepOut;
        return TreeNodeFlags.ShowOnlyForComplexItems | TreeNodeFlags.Expanded | TreeNodeFlags.ShowToTheRight;
    }
}
