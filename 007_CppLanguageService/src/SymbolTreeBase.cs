/*
 * Base for the symbol trees. It captures the token under the caret when constructed, picks roots
 * from nearby references, and expands nodes from the local model or by a global reference search.
 * ExtractHierarchy matches caret candidates against the graph's identifier names, turning matches
 * into linked roots and the rest into leaf ReferenceItems. CreateChildren returns a LazyChildNode
 * when the symbol resolves and local-only mode is off. That node tries GetEntities and, when it
 * gets null, runs FindReferences, which polls a cancellable search. Subclasses decide which kinds
 * are accepted and which link kind, with or without Reverse, each expansion searches.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ZalmeZa;
using Image = System.Drawing.Image;
using LinkedSymbol = CallGraph.BlockData.BlockInfo.LinkedSymbol;

internal abstract class SymbolTreeBase : EntityNavigationProvider
{
	private readonly SourceCoordinates _tokenInfo;
	private readonly Tokenizer.TokenKind _wordClass;
	private readonly string _wordUnderCursor;

	protected abstract CodeMapLinkKind GetItemFlags(int direction, TreeItem item);
	protected abstract bool AcceptsReference(NodeUpdate symbol);

	public SymbolTreeBase(SourceFileSession session, Microsoft.VisualStudio.Package.Source buffer, Microsoft.VisualStudio.TextManager.Interop.IVsTextView textView) : base(session)
	{
		int line, column;
		// The caret position and the token there fix the lookup point; the token's kind, start
		// column and text are kept for ExtractHierarchy.
		Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(textView.GetCaretPos(out line, out column));
		TokenInfo token = buffer.GetTokenAt(line, column);
		_wordClass = SyntaxTokenSource.GetTokenKind(token.RawKind);
		_tokenInfo = new SourceCoordinates(line, token.StartColumn);
		// Text between the token's start and end columns becomes the word used to find nearby
		// references.
		textView.GetTextStream(line, token.StartColumn, line, token.EndColumn, out _wordUnderCursor);
	}

	protected virtual GraphModel.NodeIdentity[] FindReferences(GraphModel.NodeIdentity symbol, EventWaitHandle stop, CodeMapLinkKind kind, SearchProgress progress)
	{
		GlobalSymbolSearch.SymbolDefinition definition = default(GlobalSymbolSearch.SymbolDefinition);
		definition.Symbol = symbol;
		definition.Kind = kind;
		GlobalSymbolSearch.SymbolGroup group = definition.CreateGroup(null);
		GlobalSymbolSearch search = new GlobalSymbolSearch(host.ParserBackend, host.Host.Settings.Indexing.Search.FindReferencesScope, new GlobalSymbolSearch.SymbolGroup[] {group});
		// Loops until the search completes, checking the stop event without blocking before each
		// poll; a set event cancels the search and returns null.
		while (true)
		{
			if (stop.WaitOne(0, false)) {search.Cancel(); return null;}
			GlobalSymbolSearch.SearchProgress w = search.GetNextResult(500);
			if (w.IsComplete)
				return Enumerables.Selector<GlobalSymbolSearch.SymbolMatch, GraphModel.NodeIdentity>(group.Results, match => match.Symbol.ToNodeIdentity());
			// Progress is copied out for the node's Percent and StatusText.
			progress.Fraction = w.Progress;
			progress.Status = w.Text;
		}
	}

	protected override TreeNode CreateChildren(uint id, int direction, EntityItem item)
	{
		CallGraph.IdentifierName name;
		// An id with no identifier name in the model goes to the base class.
		if (Model == null || Model.Identifiers == null || !Model.Identifiers.TryGetValue(id, out name))
			return base.CreateChildren(id, direction, item);
		NodeUpdate symbol = host.FindTargetSymbol(item.Symbol, name);
		// An unresolved symbol or local-only mode also keeps the base behaviour, so no global
		// search runs.
		if (symbol.Name == null || host.Host.Settings.Indexing.Search.TreeBrowserLocalOnlyMode)
			return base.CreateChildren(id, direction, item);
		// The lazy node tries local links first and searches globally only if GetEntities gives
		// null.
		return new LazyChildNode(symbol.GetIdentity(), id, direction, this, GetItemFlags(direction, item));
	}

	protected LinkedSymbol[] ExtractHierarchy(CallGraph graph, out TreeItem[] extraItems)
	{
		// Candidates are found around the caret token stored by the constructor; null candidates
		// give null roots and null extra items.
		JalsaVioBackend.CompletionCandidate[] candidates = host.FindNearbyReferences(_tokenInfo, _wordClass, _wordUnderCursor, false, ResolveMode.AllSymbols, SearchOptions.None, false, SourceFileSession.ParseMode.Full);
		extraItems = null;
		if (candidates == null) return null;
		// Full names map to ids; if two identifiers share a full name, the later one wins.
		Dictionary<string, uint> idsByName = new Dictionary<string, uint>();
		foreach (KeyValuePair<uint, CallGraph.IdentifierName> pair in graph.Identifiers)
			idsByName[pair.Value.FullName] = pair.Key;
		List<LinkedSymbol> linked = new List<LinkedSymbol>();
		List<TreeItem> extra = new List<TreeItem>();
		foreach (JalsaVioBackend.CompletionCandidate candidate in candidates)
		{
			if (!AcceptsReference(candidate.Item)) continue;
			uint id;
			// Accepted candidates known to the graph become linked roots carrying id and kind;
			// unknown ones become leaf items that expand by global search.
			if (!idsByName.TryGetValue(candidate.Item.Name, out id)) extra.Add(CreateLeafItem(candidate.Item));
			else linked.Add(new LinkedSymbol((int)id, (int)candidate.Item.Kind));
		}
		extraItems = extra.ToArray();
		return linked.ToArray();
	}

	/// <summary>
	/// The base gives leaves no link kind; UsageTree overrides this.
	/// </summary>
	protected virtual CodeMapLinkKind GetLeafFlags(SymbolKind kind)
	{
		return CodeMapLinkKind.None;
	}

	protected virtual TreeItem CreateLeafItem(NodeUpdate symbol)
	{
		return new ReferenceItem(symbol.GetIdentity(), symbol.Kind, this, GetLeafFlags(symbol.Kind));
	}

	/// <summary>
	/// Shared between a LazyChildNode and its running search; Fraction stays -1 until the first
	/// progress report.
	/// </summary>
	protected class SearchProgress
	{
		public string Status;
		public double Fraction = -1;
	}

	private class LazyChildNode : TreeNode
	{
		private uint _id;
		private GraphModel.NodeIdentity _symbol;
		private int _direction;
		private SymbolTreeBase _owner;
		private CodeMapLinkKind _linkKind;
		private ManualResetEvent _stop = new ManualResetEvent(false);
		private SearchProgress _progress = new SearchProgress();

		public LazyChildNode(GraphModel.NodeIdentity symbol, uint id, int direction, SymbolTreeBase owner, CodeMapLinkKind linkKind)
		{
			_symbol = symbol;
			_id = id;
			_direction = direction;
			_owner = owner;
			_linkKind = linkKind;
		}

		/// <summary>
		/// Sets the stop event, so a running FindReferences cancels and returns null at its next
		/// check.
		/// </summary>
		public void Complete()
		{
			_stop.Set();
		}

		public double Percent {get {return _progress.Fraction;}}

		public string StatusText {get {return _progress.Status;}}

		public TreeItem[] GetChildren(bool expanding)
		{
			TreeItem[] result = null;
			// uint.MaxValue marks a node created by a ReferenceItem, which has no local id, so
			// only the global search applies.
			if (_id != uint.MaxValue)
				result = Enumerables.Selector<LinkedSymbol, EntityItem>(_owner.GetEntities(_id, _direction), linked => new EntityItem(linked, _owner.GetEntityName(linked.Id), _owner));
			if (result != null) return result;

			SymbolKind primaryKind, secondaryKind;
			// Each found reference gets primaryKind if it is a definition and secondaryKind
			// otherwise. For a reverse usage search the users found are functions, so declarations
			// get FunctionDeclaration; for a forward one they get Variable.
			switch (_linkKind & CodeMapLinkKind.KindMask)
			{
				case CodeMapLinkKind.Calls:
				case CodeMapLinkKind.Overrides:
					secondaryKind = SymbolKind.FunctionDeclaration;
					primaryKind = SymbolKind.Function;
					break;
				case CodeMapLinkKind.Usages:
					if ((_linkKind & CodeMapLinkKind.Reverse) == CodeMapLinkKind.Reverse) secondaryKind = SymbolKind.FunctionDeclaration;
					else secondaryKind = SymbolKind.Variable;
					primaryKind = SymbolKind.Function;
					break;
				case CodeMapLinkKind.ClassHierarchy:
				default:
					secondaryKind = SymbolKind.ClassDeclaration;
					primaryKind = SymbolKind.Class;
					break;
			}
			// The search blocks until it completes or Complete is called.
			result = Enumerables.ToArray<TreeItem>(Enumerables.Concatenate<TreeItem>(new IEnumerable<TreeItem>[] {result, Enumerables.Selector<GraphModel.NodeIdentity, ReferenceItem>(_owner.FindReferences(_symbol, _stop, _linkKind, _progress), found => new ReferenceItem(found, found.IsDefinition ? primaryKind : secondaryKind, _owner, _linkKind))}));
			return result;
		}

		public bool IsLoaded {get {return false;}}
	}

	private class EmptyItem : TreeItem
	{
		public string Text;

		public System.Windows.Forms.ContextMenuStrip ContextMenu {get {return null;}}

		public TreeNode GetChildren(int direction) {return null;}

		public int Depth {get {return -1;}}

		public void Activate() {}

		public string Label {get {return Text;}}
	}

	protected class ReferenceItem : TreeItem
	{
		private GraphModel.NodeIdentity _symbol;
		private string _label;
		private SymbolTreeBase _owner;
		private SymbolKind _kind;
		public readonly CodeMapLinkKind flags;

		public ReferenceItem(GraphModel.NodeIdentity symbol, SymbolKind kind, SymbolTreeBase owner, CodeMapLinkKind linkFlags)
		{
			_symbol = symbol;
			// The label is fixed at construction from the symbol's name and location.
			_label = CallGraph.IdentifierName.Format(symbol.Name, symbol.Location);
			_kind = kind;
			_owner = owner;
			flags = linkFlags;
		}

		public System.Windows.Forms.ContextMenuStrip ContextMenu
		{
			get {return new System.Windows.Forms.ContextMenuStrip() {Items = {{"Go to definition of " + Label, null, OnGoToDefinition}}};}
		}

		public TreeNode GetChildren(int direction)
		{
			// uint.MaxValue tells LazyChildNode to skip the local model; the link kind comes from
			// the subclass, so usage trees can flip direction at each level.
			return new LazyChildNode(_symbol, uint.MaxValue, direction, _owner, _owner.GetItemFlags(direction, this));
		}

		public int Depth {get {return (int)SymbolCompletionItem.MapTypeKind(_kind) * 6;}}

		private void OnGoToDefinition(object sender, EventArgs e)
		{
			GlobalSymbolSearch.SymbolDefinition definition = default(GlobalSymbolSearch.SymbolDefinition);
			definition.Symbol = _symbol;
			definition.Kind = CodeMapLinkKind.Definition;
			GlobalSymbolSearch.SymbolGroup group = definition.CreateGroup(null);
			GlobalSymbolSearch search = new GlobalSymbolSearch(_owner.host.ParserBackend, _owner.host.Host.Settings.Indexing.Search.FindReferencesScope, new GlobalSymbolSearch.SymbolGroup[] {group});
			// The target is the definition when the symbol is one and the declaration otherwise;
			// the navigator shows the definition search results for it.
			NodeUpdate target = new NodeUpdate() {Name = _symbol.Name, Navigation = _symbol.IsDefinition ? NavigationKind.Definition : NavigationKind.Declaration, Location = _symbol.Location, Kind = _kind};
			_owner.host.Host.Navigator.ShowSearchResults(_owner.host.ParserBackend, search, target, group, false, true);
		}

		public void Activate()
		{
			OnGoToDefinition(null, null);
		}

		public string Label {get {return _label;}}
	}

	protected class TreeViewOption : TreeViewOptionBase
	{
		private Image _icon;
		private string _label;
		private string _format;

		public TreeViewOption(Image icon, string label, string format)
		{
			_icon = icon;
			_label = label;
			_format = format;
		}

		public Image Icon {get {return _icon;}}

		public string Label {get {return _label;}}

		public string FormatName(TreeItem item)
		{
			// The format's {0} receives the item's display name; "[calls to {0}]" for an item
			// named Foo gives "[calls to Foo]".
			return string.Format(_format, item.GetDisplayName());
		}
	}
}
