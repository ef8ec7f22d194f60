/*
 * Four tree views over the code map each use one section of the outline graph: class hierarchy,
 * calls, usages or overrides. Each ParseDocument asks the host for an outline with the matching
 * DeclarationFlags. It throws if that section is missing, then passes the graph to
 * ExtractHierarchy in SymbolTreeBase to pick roots near the caret. When a node expands,
 * GetEntities serves links from the parsed model, and a null result makes LazyChildNode run a
 * global reference search instead. AcceptsReference filters which caret candidates become roots,
 * and GetItemFlags sets the search kind, adding Reverse for direction 0.
 */
using System;
using LinkedSymbol = CallGraph.BlockData.BlockInfo.LinkedSymbol;

internal class ClassHierarchyTree : SymbolTreeBase
{
	public ClassHierarchyTree(SourceFileSession session, Microsoft.VisualStudio.Package.Source buffer, Microsoft.VisualStudio.TextManager.Interop.IVsTextView textView) : base(session, buffer, textView) {}

	/// <summary>
	/// Two root options. The second argument is the option label and the third is a heading format
	/// that string.Format fills with the item's display name, so a format without {0} shows fixed
	/// text.
	/// </summary>
	public override TreeViewOptionBase[] RootItems {get {return new TreeViewOptionBase[] {new TreeViewOption(CppLanguageService.Properties.Resources.down16, "Show derived classes", "[derived classes]"), new TreeViewOption(CppLanguageService.Properties.Resources.up16, "Show base classes", "[base classes]")};}}

	protected override void ParseDocument(out CallGraph graph, out LinkedSymbol[] roots, out TreeItem[] extraItems)
	{
		graph = host.GetOutline(DeclarationFlags.ClassHierarchy, true);
		// Stop here if the outline lacks the class hierarchy section, since the roots and every
		// later expansion read from it.
		if (graph.ClassHierarchy == null) throw new Exception("Failed to extract class hierarchy");
		roots = ExtractHierarchy(graph, out extraItems);
	}

	protected override LinkedSymbol[] GetEntities(uint id, int direction)
	{
		// Any nonzero direction reads forward links. Direction 0 reads backward links from the
		// local model only in local-only mode; otherwise the null result makes LazyChildNode run a
		// global FindReferences search.
		if (direction != 0) return Model.ClassHierarchy.GetForward(id);
		if (host.Host.Settings.Indexing.Search.TreeBrowserLocalOnlyMode) return Model.ClassHierarchy.GetBackward(id);
		return null;
	}

	protected override bool AcceptsReference(NodeUpdate symbol)
	{
		SymbolKind kind = symbol.Kind;
		if (kind == SymbolKind.Class || kind == SymbolKind.ClassDeclaration) return true;
		return false;
	}

	protected override CodeMapLinkKind GetItemFlags(int direction, TreeItem item)
	{
		CodeMapLinkKind t = CodeMapLinkKind.ClassHierarchy;
		// Direction 0 is the reverse walk, so the search kind gains the Reverse bit; direction 0
		// gives ClassHierarchy | Reverse and direction 1 gives plain ClassHierarchy.
		if (direction == 0) t |= CodeMapLinkKind.Reverse;
		return t;
	}
}

internal class CallHierarchyTree : SymbolTreeBase
{
	public CallHierarchyTree(SourceFileSession session, Microsoft.VisualStudio.Package.Source buffer, Microsoft.VisualStudio.TextManager.Interop.IVsTextView textView) : base(session, buffer, textView) {}

	public override TreeViewOptionBase[] RootItems {get {return new TreeViewOptionBase[] {new TreeViewOption(CppLanguageService.Properties.Resources.call_in, "Show callers", "[calls to {0}]"), new TreeViewOption(CppLanguageService.Properties.Resources.call_out, "Show callees", "[calls from {0}]")};}}

	protected override void ParseDocument(out CallGraph graph, out LinkedSymbol[] roots, out TreeItem[] extraItems)
	{
		graph = host.GetOutline(DeclarationFlags.CallHierarchy, true);
		if (graph.Calls == null) throw new Exception("Failed to extract call hierarchy");
		roots = ExtractHierarchy(graph, out extraItems);
	}

	protected override LinkedSymbol[] GetEntities(uint id, int direction)
	{
		if (direction != 0) return Model.Calls.GetForward(id);
		if (host.Host.Settings.Indexing.Search.TreeBrowserLocalOnlyMode) return Model.Calls.GetBackward(id);
		return null;
	}

	/// <summary>
	/// Same answer as IsCallableKind; UsageTree calls this name when it tests whether a symbol kind
	/// takes part in calls.
	/// </summary>
	public static bool IsCallRelevant(SymbolKind kind)
	{
		return IsCallableKind(kind);
	}

	/// <summary>
	/// True for the nine function, template, constructor, destructor and method kinds listed; every
	/// other kind, including classes and variables, is false.
	/// </summary>
	public static bool IsCallableKind(SymbolKind kind)
	{
		switch (kind)
		{
			case SymbolKind.Function:
			case SymbolKind.FunctionTemplate:
			case SymbolKind.FunctionDeclaration:
			case SymbolKind.FunctionTemplateDeclaration:
			case SymbolKind.Constructor:
			case SymbolKind.Destructor:
			case SymbolKind.Method:
			case SymbolKind.MethodDeclaration:
			case SymbolKind.VirtualMethod:
				return true;
			default:
				return false;
		}
	}

	protected override bool AcceptsReference(NodeUpdate symbol)
	{
		return IsCallRelevant(symbol.Kind);
	}

	protected override CodeMapLinkKind GetItemFlags(int direction, TreeItem item)
	{
		CodeMapLinkKind t = CodeMapLinkKind.Calls;
		if (direction == 0) t |= CodeMapLinkKind.Reverse;
		return t;
	}
}

internal class UsageTree : SymbolTreeBase
{
	public UsageTree(SourceFileSession session, Microsoft.VisualStudio.Package.Source buffer, Microsoft.VisualStudio.TextManager.Interop.IVsTextView textView) : base(session, buffer, textView) {}

	/// <summary>
	/// Returns null rather than options; in this tree, direction plays no part in GetEntities or
	/// GetItemFlags.
	/// </summary>
	public override TreeViewOptionBase[] RootItems {get {return null;}}

	protected override void ParseDocument(out CallGraph graph, out LinkedSymbol[] roots, out TreeItem[] extraItems)
	{
		graph = host.GetOutline(DeclarationFlags.Usages, true);
		if (graph.Usages == null) throw new Exception("Failed to extract use tree");
		roots = ExtractHierarchy(graph, out extraItems);
	}

	protected override LinkedSymbol[] GetEntities(uint id, int direction)
	{
		CallGraph.BlockData.BlockInfo info;
		// Direction is ignored: an id with an entry in the usages table yields that entry's links
		// either way. Only an id without an entry falls through to backward links in local-only
		// mode, or to null and the global search.
		if (Model.Usages.Entries.TryGetValue(id, out info)) return info.Links;
		if (host.Host.Settings.Indexing.Search.TreeBrowserLocalOnlyMode) return Model.Usages.GetBackward(id);
		return null;
	}

	protected override bool AcceptsReference(NodeUpdate symbol)
	{
		// Type aliases, enumerators and the variable kinds are accepted alongside every callable
		// kind.
		switch (symbol.Kind)
		{
			case SymbolKind.Typedef:
			case SymbolKind.Enumerator:
			case SymbolKind.Variable:
			case SymbolKind.Field:
			case SymbolKind.GlobalVariable:
			case SymbolKind.LocalVariable:
				return true;
		}
		return CallHierarchyTree.IsCallRelevant(symbol.Kind);
	}

	protected override CodeMapLinkKind GetItemFlags(int direction, TreeItem item)
	{
		CodeMapLinkKind t = CodeMapLinkKind.Usages;
		EntityItem entity = item as EntityItem;
		ReferenceItem reference = item as ReferenceItem;
		// An entity item's kind fixes its search direction: a callable lists what it uses, and
		// anything else is searched in reverse for its users. A reference item flips the Reverse
		// bit of its own flags, so levels below a reference alternate; a reference tagged Usages |
		// Reverse gives children tagged plain Usages.
		if (entity != null)
		{
			if (!CallHierarchyTree.IsCallRelevant(entity.Document)) t |= CodeMapLinkKind.Reverse;
		}
		else if (reference != null && (reference.flags & CodeMapLinkKind.Reverse) == 0)
			t |= CodeMapLinkKind.Reverse;
		return t;
	}

	/// <summary>
	/// Callable leaves list what they use, and other leaves list their users.
	/// </summary>
	protected override CodeMapLinkKind GetLeafFlags(SymbolKind kind)
	{
		if (CallHierarchyTree.IsCallRelevant(kind)) return CodeMapLinkKind.Usages;
		return CodeMapLinkKind.Usages | CodeMapLinkKind.Reverse;
	}
}

internal class OverrideTree : SymbolTreeBase
{
	public OverrideTree(SourceFileSession session, Microsoft.VisualStudio.Package.Source buffer, Microsoft.VisualStudio.TextManager.Interop.IVsTextView textView) : base(session, buffer, textView) {}

	public override TreeViewOptionBase[] RootItems {get {return new TreeViewOptionBase[] {new TreeViewOption(CppLanguageService.Properties.Resources.down16, "Show overriding methods", "[overriding methods in derived classes]"), new TreeViewOption(CppLanguageService.Properties.Resources.up16, "Show overridden methods", "[overridden methods in base classes]")};}}

	protected override void ParseDocument(out CallGraph graph, out LinkedSymbol[] roots, out TreeItem[] extraItems)
	{
		graph = host.GetOutline(DeclarationFlags.Overrides, true);
		if (graph.Overrides == null) throw new Exception("Failed to extract override tree");
		roots = ExtractHierarchy(graph, out extraItems);
	}

	protected override LinkedSymbol[] GetEntities(uint id, int direction)
	{
		// Forward links for any nonzero direction. Backward links come only in local-only mode;
		// otherwise null sends the expansion to a global search.
		if (direction != 0) return Model.Overrides.GetForward(id);
		if (host.Host.Settings.Indexing.Search.TreeBrowserLocalOnlyMode) return Model.Overrides.GetBackward(id);
		return null;
	}

	protected override bool AcceptsReference(NodeUpdate symbol)
	{
		SymbolKind kind = symbol.Kind;
		// Only method kinds are accepted, so free functions, constructors and destructors never
		// become roots here.
		if (kind == SymbolKind.Method || kind == SymbolKind.MethodDeclaration || kind == SymbolKind.VirtualMethod) return true;
		return false;
	}

	protected override CodeMapLinkKind GetItemFlags(int direction, TreeItem item)
	{
		CodeMapLinkKind t = CodeMapLinkKind.Overrides;
		if (direction == 0) t |= CodeMapLinkKind.Reverse;
		return t;
	}
}
