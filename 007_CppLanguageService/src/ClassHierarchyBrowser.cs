/*
 * Presents a class inheritance tree. Loading asks the hierarchy service for a class-definition
 * hierarchy and builds root nodes, and child lookups go to the class cache. Nonzero button indexes
 * read cached children, while button 0 reads local children only in local-only mode. Only classes
 * and structs pass the item filter.
 */
using System;
using Microsoft.VisualStudio.TextManager.Interop;
using Resources = CppLanguageService.Properties.Resources;

class ClassHierarchyBrowser : TreeBrowserBase
{
    public ClassHierarchyBrowser(CompletionSession Controller, ExpansionHost Frame, IVsTextView TextView)
        : base(Controller, Frame, TextView)
    {
    }

    public override NavigationAction[] NavigationActions
    {
        get
        {
            return new NavigationAction[] 
            {
                new TreeAction(Resources.down16, "Show derived classes", "[derived classes]"),
                new TreeAction(Resources.up16, "Show base classes", "[base classes]"),
            };
        }
    }

    protected override void LoadHierarchy(out HierarchyResult extractedItem, out HierarchyNode[] rootNodes, out TreeNodeItem[] specialButtons)
    {
        extractedItem = HierarchyService.ExtractHierarchy(HierarchyKind.classDef, true);
        // Loading fails with an exception when no class hierarchy came back.
        if (extractedItem.ClassHierarchy == null)
            throw new Exception("Failed to extract class hierarchy");
        rootNodes = BuildRootNodes(extractedItem, out specialButtons);
    }

    protected override HierarchyNode[] GetTreeItems(uint rootId, int buttonIndex)
    {
        if (buttonIndex != 0)
            return HierarchyCache.Classes.GetChildren(rootId);
        return HierarchyService.Package.Settings.Indexing.Search.TreeBrowserLocalOnlyMode ? HierarchyCache.Classes.GetLocalChildren(rootId) : null;
    }

    protected override bool ShouldShowItem(ItemInfo item)
    {
        var v = item.type;
        // Unions, enums and every other kind return false.
        if (v == CursorKind.Class || v == CursorKind.Struct)
            return true;
        return false;
    }

    protected override TreeNodeFlags GetTreeFlags(int buttonIndex, TreeNodeItem rootNode)
    {
        // Unlike the call browser, this does not set ShowOnlyForComplexItems. Only button 0 adds
        // StepOut.
        var ret = TreeNodeFlags.ShowToTheRight;
        if (buttonIndex == 0) 
            ret |= TreeNodeFlags.StepOut;
        return ret;
    }
}
