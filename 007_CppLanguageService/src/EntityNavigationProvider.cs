/*
 * Supplies a tree of code entities for a tree view, filled only when it is first expanded. The
 * root node asks the subclass to parse the document on its first child request, and that parse
 * also sets the shared Model. The root's children are one EntityItem per parsed symbol, followed
 * by the parser's filter items. Expanding an EntityItem goes through CreateChildren to an
 * EntityList, whose children come from GetEntities. Every item's label is resolved through Model.q
 * by GetEntityName, and menu and activation commands end in GoToEntity.
 */
using System.Collections.Generic;
using Microsoft.VisualStudio.TextManager.Interop;
using ZalmeZa;
using GalleRio.GUI;

abstract class EntityNavigationProvider : xw.TreeSource
{
	protected readonly SourceFileSession host;
	public abstract xw.TreeViewOptionBase[] RootItems { get; }
	/// <summary>
	/// Filled only by ParsingItem through ParseDocument's out parameter, so it stays null until the
	/// root is first expanded; GetEntityName checks for that.
	/// </summary>
	protected CallGraph Model = null;
	private ParsingItem rootItem;

	protected abstract void ParseDocument(out CallGraph cfgCopy, out CallGraph.BlockData.BlockInfo.LinkedSymbol[] items, out xw.TreeItem[] preFilters);
	protected abstract CallGraph.BlockData.BlockInfo.LinkedSymbol[] GetEntities(uint sr, int prefTypeId);

	public EntityNavigationProvider(SourceFileSession host)
	{
		this.host = host;
		rootItem = new ParsingItem(this);
	}

	public xw.TreeNode CreateRootItem() => rootItem;

	public System.Windows.Forms.ImageList ImageList => host.ParserBackend.ImageList;

	/// <summary>
	/// Returns "???" when the model has not been parsed yet, has no q table, or has no entry for
	/// sr.
	/// </summary>
	protected string GetEntityName(uint sr) => Model == null || Model.q == null ? "???" : Model.q.TryGetValue(sr, out var prr) ? prr.a() : "???";

	protected virtual xw.TreeNode CreateChildren(uint sr, int prefTypeId, EntityItem e) => new EntityList(sr, prefTypeId, this);

	/// <summary>
	/// Any failure, including the explicit throw when FindTargetSymbol yields no k, is logged and
	/// reported without being rethrown. If it.b has no entry in Model.q, nothing happens.
	/// </summary>
	protected virtual void GoToEntity(CallGraph.BlockData.BlockInfo.LinkedSymbol it, CompletionResult2.j mode)
	{
		try
		{
			if (Model.q.TryGetValue(it.b, out var r))
			{
				var gg = host.FindTargetSymbol(it, r);
				if (gg.k == null)
					throw new System.Exception("Cannot find entity by name");

				host.BeginNavigateToDefinition(gg, mode);
			}
		}
		catch (System.Exception ex)
		{
			host.DiagnosticLog.j(ex, "while trying to find an entity by name");
			CppLanguageEngine.ReportException(ex, false);
		}
	}

	private class ParsingItem : xw.TreeNode
	{
		private readonly EntityNavigationProvider Parent;
		CallGraph.BlockData.BlockInfo.LinkedSymbol[] preCandidates;
		xw.TreeItem[] preFilters;

		public ParsingItem(EntityNavigationProvider prnt)
		{
			this.Parent = prnt;
		}

		public void Reset()
		{
		}

		public double Progress => -1d;

		public string StatusText => "Parsing...";

		/// <summary>
		/// Parses only while preCandidates is still null, so after a successful parse later calls
		/// reuse its result, and Reset does nothing to force a reparse. A null parse result leaves
		/// the root without children and is retried on the next call.
		/// </summary>
		public xw.TreeItem[] GetChildren(bool final)
		{
			if (this.preCandidates == null)
				this.Parent.ParseDocument(out this.Parent.Model, out this.preCandidates, out this.preFilters);

			if (this.preCandidates == null)
				return null;

			var mainFilters = Enumerables.Selector<CallGraph.BlockData.BlockInfo.LinkedSymbol, xw.TreeItem>(this.preCandidates, ParseItem);
			// Entity items come first and the parser's filter items follow; the two sequences are
			// joined with g1 and passed through q.
			return Enumerables.q<xw.TreeItem>(Enumerables.g1<xw.TreeItem>(new IEnumerable<xw.TreeItem>[] { mainFilters, this.preFilters }));
		}

		public bool IsExpandable => false;

		xw.TreeItem ParseItem(CallGraph.BlockData.BlockInfo.LinkedSymbol x) => new EntityItem(x, Parent.GetEntityName(x.b), Parent);
	}

	protected class EntityItem : xw.TreeItem
	{ 
		private readonly string nam;
		private EntityNavigationProvider par;
		private CallGraph.BlockData.BlockInfo.LinkedSymbol x;
		public EntityItem(CallGraph.BlockData.BlockInfo.LinkedSymbol x, string b, EntityNavigationProvider par)
		{
			this.x = x;
			this.nam = b;
			this.par = par;
		}

		public xw.TreeNode GetItemChildren(int prefTypeId) => par.CreateChildren(x.b, prefTypeId, this);

		/// <summary>
		/// The mapped symbol kind is multiplied by 6 to pick the image; for example, a mapped kind
		/// of 2 selects index 12.
		/// </summary>
		public int ImageIndex => (int)SymbolCompletionItem.MapTypeKind(x.a) * 6;

		public string DisplayName => nam;

		/// <summary>
		/// A new menu is built on each access, labelled with the display name resolved when the
		/// item was created.
		/// </summary>
		public System.Windows.Forms.ContextMenuStrip ContextMenu => new System.Windows.Forms.ContextMenuStrip {Items = {{"Go to definition of " + DisplayName, null, GotoDefinition}, {"Go to declaration of " + DisplayName, null, GotoDeclaration}}};

		/// <summary>
		/// Activation uses the same mode, j.b, as the "Go to declaration" menu entry; only "Go to
		/// definition" uses j.a.
		/// </summary>
		public void NavigateOnActivate() => par.GoToEntity(x, CompletionResult2.j.b);

		public CallGraph.BlockData.BlockInfo.LinkedSymbol Symbol => x;
		public SymbolKind Document => x.a;

		private void GotoDefinition(object sender, System.EventArgs e) => par.GoToEntity(x, CompletionResult2.j.a);

		private void GotoDeclaration(object sender, System.EventArgs e) => par.GoToEntity(x, CompletionResult2.j.b);
	}

	private sealed class EntityList : xw.TreeNode
	{
		private readonly uint sr;

		private readonly int prefTypeId;

		private readonly EntityNavigationProvider Parent;

		public EntityList(uint sr, int prefTypeId, EntityNavigationProvider prnt)
		{
			this.sr = sr;
			this.prefTypeId = prefTypeId;
			this.Parent = prnt;
		}

		public void Reset()
		{
		}
		
		public double Progress => -1d;

		public string StatusText => null;

		/// <summary>
		/// Each call asks GetEntities again, so nothing is cached here; labels use the same lookup
		/// as the root's items.
		/// </summary>
		public xw.TreeItem[] GetChildren(bool final) => Enumerables.Selector<CallGraph.BlockData.BlockInfo.LinkedSymbol, EntityItem>(this.Parent.GetEntities(this.sr, this.prefTypeId),
						x => new EntityItem(x, this.Parent.GetEntityName(x.b), this.Parent));

		public bool IsExpandable => true;
	}
}
