/*
 * Shows an override tree for methods. Loading asks the hierarchy service for an override tree and
 * builds root nodes, and children come from the override cache. Nonzero buttons read cached
 * children, while button 0 reads local children only in local-only mode. Only plain, virtual and
 * pure virtual methods are listed, and nodes start expanded.
 */
using Microsoft.VisualStudio.TextManager.Interop;
using Resources = CppLanguageService.Properties.Resources;

class OverrideTreeBrowser : TreeBrowserBase
{
    public OverrideTreeBrowser(CompletionSession Controller, ExpansionHost Frame, IVsTextView TextView) : base(Controller, Frame, TextView) { }
    public override NavigationAction[] NavigationActions
    {
        get
        {
            return new NavigationAction[] 
            {
                new TreeAction(Resources.down16, "Show overriding methods", "[overriding methods in derived classes]"),
                new TreeAction(Resources.up16, "Show overridden methods", "[overridden methods in base classes]"),
             };
        }
    }

    protected override void LoadHierarchy(out HierarchyResult extractedItem, out HierarchyNode[] rootNodes, out TreeNodeItem[] specialButtons)
    {
        extractedItem = HierarchyService.ExtractHierarchy(HierarchyKind.overrideTree, true);
        // A missing override tree stops loading with an exception.
        if (extractedItem.OverrideTree == null)
            throw new System.Exception("Failed to extract override tree");
        rootNodes = BuildRootNodes(extractedItem, out specialButtons);
    }

    protected override HierarchyNode[] GetTreeItems(uint rootId, int buttonIndex)
    {
        if (buttonIndex != 0)
            return HierarchyCache.Overrides.GetChildren(rootId);
        else return HierarchyService.Package.Settings.Indexing.Search.TreeBrowserLocalOnlyMode ? HierarchyCache.Overrides.GetLocalChildren(rootId) : null;
    }

    protected override bool ShouldShowItem(ItemInfo item)
    {
        var v = item.type;
        // Constructors, destructors and free functions are excluded here, even though the call
        // browser counts them as callable.
        if (v == CursorKind.Method ||
            v == CursorKind.VirtualMethod ||
            v == CursorKind.PureVirtualMethod)
            return true;
        return false;
    }

    protected override TreeNodeFlags GetTreeFlags(int buttonIndex, TreeNodeItem rootNode)
    {
        // Expanded is always set here, unlike in the call and class browsers. Button 0 also adds
        // StepOut.
        var ret = TreeNodeFlags.ShowToTheRight | TreeNodeFlags.Expanded;
        if (buttonIndex == 0)
            ret |= TreeNodeFlags.StepOut;
        return ret;
    }
}
