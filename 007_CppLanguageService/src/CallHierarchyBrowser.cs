/*
 * Shows a call hierarchy as a tree browser. Loading asks the hierarchy service for a call-link
 * hierarchy and builds root nodes from it. Child requests are answered from the call cache. Only
 * function-like cursor kinds pass the item filter, and the usage browser reuses the same callable
 * test.
 */
using System;
using System.Linq;
using Microsoft.VisualStudio.TextManager.Interop;
using Resources = CppLanguageService.Properties.Resources;

class CallHierarchyBrowser : TreeBrowserBase
{
	public CallHierarchyBrowser(CompletionSession Controller, ExpansionHost Frame, IVsTextView TextView) : base(Controller, Frame, TextView)
	{
	}

	public override NavigationAction[] NavigationActions
	{
		get
		{
			return new NavigationAction[] 
			{
				new TreeAction(Resources.call_in, "Show callers", "[calls to {0}]"),
				new TreeAction(Resources.call_out, "Show callees", "[calls from {0}]"),
			};
		}
	}

	protected override void LoadHierarchy(out HierarchyResult extractedItem, out HierarchyNode[] rootNodes, out TreeNodeItem[] specialButtons)
	{
		extractedItem = HierarchyService.ExtractHierarchy(HierarchyKind.callLink, true);
		// A missing call hierarchy stops loading with an exception instead of building roots from
		// null.
		if (extractedItem.CallHierarchy == null) throw new Exception("Failed to extract call hierarchy");
		rootNodes = BuildRootNodes(extractedItem, out specialButtons);
	}

	protected override HierarchyNode[] GetTreeItems(uint rootId, int buttonIndex)
	{
		// Any nonzero button index returns the full cached children. Index 0 returns local
		// children only when the local-only search setting is on, and null otherwise.
		if (buttonIndex != 0)
			return HierarchyCache.Calls.GetChildren(rootId);
		else
			return HierarchyService.Package.Settings.Indexing.Search.TreeBrowserLocalOnlyMode ? HierarchyCache.Calls.GetLocalChildren(rootId) : null;
	}

	/// <summary>
	/// This is a second entry point to IsCallKind, and it is the one the usage browser calls.
	/// </summary>
	public static bool IsCallable(CursorKind u)
	{
        return IsCallKind(u);
	}

    public static bool IsCallKind(CursorKind u)
    {
        // Nine function-like kinds count as callable: constructors, destructors, conversion
        // functions, lambdas, free functions, function templates, and plain, virtual and pure
        // virtual methods. FunctionDeclaration and MethodDeclaration are not in this list,
        // although MapSymbolKind treats them as methods.
        if (u == CursorKind.Constructor || u == CursorKind.Function || u == CursorKind.FunctionTemplate || u == CursorKind.Destructor || u == CursorKind.ConversionFunction || u == CursorKind.Lambda || u == CursorKind.Method || u == CursorKind.VirtualMethod || u == CursorKind.PureVirtualMethod)
            return true;
        return false;
    }

    protected override bool ShouldShowItem(ItemInfo item)
    {
        return IsCallable(item.type);
    }

	protected override TreeNodeFlags GetTreeFlags(int buttonIndex, TreeNodeItem rootNode)
	{
		// Every button shows nodes to the right and only for complex items. Button 0 also sets
		// StepOut.
		var ret = TreeNodeFlags.ShowToTheRight | TreeNodeFlags.ShowOnlyForComplexItems;
		if (buttonIndex == 0)
			ret |= TreeNodeFlags.StepOut;
		return ret;
	}
}
