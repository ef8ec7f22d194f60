/*
 * Supplies a tree of the declarations in the current document. The top node reparses the document
 * when asked for children and builds a DeclarationTree from the resulting graph. SetParse stores
 * that tree and the analysis in the provider. Each item reads its label from the stored tree and
 * expands into its children without another parse, and navigation goes through the session using
 * the stored analysis.
 */
using System;
using System.Collections.Generic;

internal class ParsingTreeProvider : TreeSource
{
	private readonly SourceFileSession _session;
	private DeclarationTree _tree;
	private FixItAnalysis _analysis;
	private Microsoft.VisualStudio.TextManager.Interop.IVsTextView _textView;
	private Microsoft.VisualStudio.Package.Source _buffer;

	public ParsingTreeProvider(SourceFileSession session, Microsoft.VisualStudio.TextManager.Interop.IVsTextView textView, Microsoft.VisualStudio.Package.Source buffer)
	{
		_session = session;
		_textView = textView;
		_buffer = buffer;
	}

	public TreeViewOptionBase[] ViewOptions {get {return null;}}

	public TreeNode CreateNode()
	{
		return new ParsingNode(this);
	}

	public System.Windows.Forms.ImageList ImageList {get {return _session.ParserBackend.ImageList;}}

	/// <summary>
	/// Must run before any ParsedItem label is read, since labels come from _tree and navigation
	/// uses _analysis; a later reparse replaces both for items already created.
	/// </summary>
	internal void SetParse(FixItAnalysis analysis, DeclarationTree tree)
	{
		_analysis = analysis;
		_tree = tree;
	}

	internal void NavigateTo(int start, int end)
	{
		// Only the start offset is passed on; end is accepted but not used.
		_session.NavigateToOffset(start, _analysis);
	}

	private class ParsedItem : TreeItem
	{
		private ParsingTreeProvider _owner;
		private DeclarationTree.DeclarationNode _node;

		public ParsedItem(ParsingTreeProvider owner, DeclarationTree.DeclarationNode node)
		{
			_owner = owner;
			_node = node;
		}

		public TreeNode GetChildren(int direction)
		{
			// Children come from the already-built declaration tree, so expanding an item does no
			// parse.
			return new LoadingNode(_owner, _node);
		}

		/// <summary>
		/// Depth is the mapped type kind times six; a kind that maps to 2 gives 12.
		/// </summary>
		public int Depth {get {return (int)SymbolCompletionItem.MapTypeKind(_node.Kind) * 6;}}

		public string Label {get {return _owner._tree.GetNodeText(_node, true);}}

		public System.Windows.Forms.ContextMenuStrip ContextMenu
		{
			get {return new System.Windows.Forms.ContextMenuStrip() {Items = {{"Navigate to " + Label, null, OnNavigate}}};}
		}

		private void OnNavigate(object sender, EventArgs e)
		{
			_owner.NavigateTo(_node.StartOffset, _node.EndOffset);
		}

		public void Activate()
		{
			OnNavigate(null, null);
		}
	}

	private class ParsingNode : TreeNode
	{
		private ParsingTreeProvider _owner;

		public ParsingNode(ParsingTreeProvider owner)
		{
			_owner = owner;
		}

		public void Complete() {}

		public double Percent {get {return -1;}}

		public string StatusText {get {return "Parsing...";}}

		public TreeItem[] GetChildren(bool expanding)
		{
			// Each request for the top node's children reparses the document. The lease is
			// disposed once the items are built, while the tree and analysis stay in the provider.
			using (IndexSession.IndexLease lease = _owner._session.ReparseDocument(_owner._textView, _owner._buffer, true, true))
			{
				// A missing lease, session or source gives no children instead of an error.
				if (lease?.Session?.Source == null) return null;
				CallGraph graph = lease?.Session?.Source.Graph;
				if (graph == null || graph.Declarations == null) return null;
				DeclarationTree tree = new DeclarationTree(graph);
				_owner.SetParse(lease?.Session?.Source, tree);
				if (tree.Roots == null) return null;
				return Enumerables.ToArray<ParsedItem>(Enumerables.Transform<DeclarationTree.DeclarationNode, ParsedItem>(tree.Roots, node => new ParsedItem(_owner, node)));
			}
		}

		public bool IsLoaded {get {return false;}}
	}

	private class LoadingNode : TreeNode
	{
		private readonly ParsingTreeProvider _owner;
		private readonly DeclarationTree.DeclarationNode _node;

		public LoadingNode(ParsingTreeProvider owner, DeclarationTree.DeclarationNode node)
		{
			_owner = owner;
			_node = node;
		}

		public void Complete() {}

		public double Percent {get {return -1;}}

		public string StatusText {get {return "Loading...";}}

		public TreeItem[] GetChildren(bool expanding)
		{
			// A node with null children has nothing to list.
			List<DeclarationTree.DeclarationNode> children = _node.Children;
			if (children == null) return null;
			return Enumerables.ToArray<ParsedItem>(Enumerables.Transform<DeclarationTree.DeclarationNode, ParsedItem>(children, node => new ParsedItem(_owner, node)));
		}

		public bool IsLoaded {get {return true;}}
	}
}
