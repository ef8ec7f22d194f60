/*
 * Adds related nodes to a code map for each selected C++ node of the command's source type by
 * running a global symbol search for one relation kind. Each location found becomes a node of the
 * target type, linked in the direction chosen by reverseLinks. A large result set first asks the
 * user on the UI thread whether to continue. Afterwards the command sets info text when nothing
 * was found, or optionally connects the existing nodes through the base class. It also warns when
 * the index for the relation kind is disabled, and any exception is reported instead of rethrown.
 */
using CppLanguageService;

internal class LinkReferencesCommand : CodeMapCommandBase2, GalleRio.ICodeMapCommand
{
	private CodeMapBackend provider;

	private GalleRio.CodeMapNodeType sourceNodeType;

	private GalleRio.CodeMapNodeType targetNodeType;

	private CodeMapRelationKind relationKind;

	private string name;

	private string progressOpName;

	private GalleRio.CodeMapLinkType linkType;

	/// <summary>
	/// When true, each link runs from the found node to the selected node; when false, it runs the
	/// other way.
	/// </summary>
	private bool reverseLinks;

	/// <summary>
	/// The command applies only to nodes of sourceNodeType, even though it can create nodes of
	/// targetNodeType.
	/// </summary>
	public GalleRio.CodeMapNodeType[] SupportedNodeTypes => new GalleRio.CodeMapNodeType[1] { sourceNodeType };

	public string ProgressOpName => progressOpName;

	public LinkReferencesCommand(CodeMapBackend provider, GalleRio.CodeMapNodeType sourceNodeType, GalleRio.CodeMapNodeType targetNodeType, CodeMapRelationKind relationKind, GalleRio.CodeMapLinkType linkType, bool reverseLinks, string name, string progressOpName)
	{
		this.provider = provider;
		this.sourceNodeType = sourceNodeType;
		this.targetNodeType = targetNodeType;
		this.relationKind = relationKind;
		this.name = name;
		this.progressOpName = progressOpName;
		this.linkType = linkType;
		this.reverseLinks = reverseLinks;
	}

	/// <summary>
	/// The same name is returned whatever nodes are passed.
	/// </summary>
	public string GetName(GalleRio.ICodeMapNode[] nodes)
	{
		return name;
	}

	public void Invoke(GalleRio.ICodeMapTransaction transaction, GalleRio.ICodeMapProgress progress)
	{
		try
		{
			// Becomes false only once some node's search yields locations that are not declined at
			// the prompt; a declined prompt leaves it true.
			bool nothingFound = true;
			// Without a project jalsavio backend there is nothing to search, so the command
			// returns without touching the graph.
			ProjectJalsaVioBackend backend = provider.Service.ProjectManager.GetActiveEngine() as ProjectJalsaVioBackend;
			if (backend == null)
			{
				return;
			}
			GalleRio.ICodeMapNode[] selectedNodes = transaction.SelectedNodes;
			foreach (GalleRio.ICodeMapNode selectedNode in selectedNodes)
			{
				// Nodes owned by another language service (LanguageID differs from this service
				// type's GUID) or of a different node type are skipped.
				if (!(selectedNode.LanguageID != typeof(CppLanguageServiceObject).GUID) && selectedNode.Type == sourceNodeType)
				{
					GlobalSymbolSearch.SearchRequest request = new GlobalSymbolSearch.SearchGroupKey
					{
						ProjectId = CodeMapBackend.ToLocationTarget(selectedNode),
						Kind = relationKind
					}.CreateRequest(null);
					// Nodes are searched one after another, each with its own search stored in
					// CurrentSearch so Abort can cancel the one that is running.
					GlobalSymbolSearch search = (CurrentSearch = new GlobalSymbolSearch(backend, backend.BackendObject.Settings.Indexing.Search.FindReferencesScope, NavigationLabels.TreeExplorerTitle, new GlobalSymbolSearch.SearchRequest[1] { request }));
					while (true)
					{
						GlobalSymbolSearch.SearchProgress status = search.Poll(500);
						if (status.IsComplete)
						{
							// A null or empty result ends the loop for this node without adding
							// anything.
							if (request.Locations == null || request.Locations.Length == 0)
							{
								break;
							}
							// For example, with a threshold of 100, 150 locations trigger the
							// prompt and 100 do not.
							if (request.Locations.Length > provider.Service.Settings.CodeMap.TooManyNodesWarningThreshold)
							{
								// promptShown shows whether the UI thread started the dialog
								// within 5000 ms; if it did not, the command goes on as if
								// confirmed. Once the dialog is shown, the command waits without a
								// limit for promptClosed before it reads proceed.
								System.Threading.ManualResetEvent promptShown = new System.Threading.ManualResetEvent(initialState: false);
								System.Threading.ManualResetEvent promptClosed = new System.Threading.ManualResetEvent(initialState: false);
								bool proceed = false;
								provider.Service.BeginInvoke(new System.Threading.ThreadStart(delegate
								{
									promptShown.Set();
									proceed = System.Windows.Forms.MessageBox.Show("Found " + request.Locations.Length.ToString() + " results for '" + selectedNode.Name + "'. Displaying all of them may take a long time. Do you want to proceed?", "Clang IntelliSense", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Exclamation) == System.Windows.Forms.DialogResult.Yes;
									promptClosed.Set();
								}));
								if (promptShown.WaitOne(5000, exitContext: false))
								{
									promptClosed.WaitOne();
									if (!proceed)
									{
										break;
									}
								}
							}
							nothingFound = false;
							GlobalSymbolSearch.ProjectSymbol[] locations = request.Locations;
							foreach (GlobalSymbolSearch.ProjectSymbol symbol in locations)
							{
								DirectoryMatcher.SourceEntity entity = symbol.Location;
								DirectoryMatcher.LocationKey key = entity.GetLocationKey();
								GalleRio.ICodeMapNode relatedNode = CodeMapBackend.FindOrCreateNode(transaction, key, targetNodeType, provider.Service.Settings.CodeMap.StripScopeFromNodeNames);
								// Locations for which FindOrCreateNode returns null are skipped
								// without a link.
								if (relatedNode != null)
								{
									if (reverseLinks)
									{
										transaction.CreateLinkIfMissing(relatedNode, selectedNode, linkType);
									}
									else
									{
										transaction.CreateLinkIfMissing(selectedNode, relatedNode, linkType);
									}
								}
							}
							break;
						}
						if (progress != null)
						{
							progress.ReportProgress(status.Message, status.Fraction);
						}
					}
					// Reset after every node, so between searches Abort has nothing to cancel.
					CurrentSearch = null;
				}
			}
			if (nothingFound)
			{
				// The hint suggests widening the scope only when the search was not already
				// solution-wide.
				if (backend.BackendObject.Settings.Indexing.Search.FindReferencesScope != CppLanguageServiceSettings.ProjectSearchMode.EntireSolution)
				{
					transaction.SetInfoText("No items found. Try expanding reference finding scope to Entire Solution.");
				}
				else
				{
					transaction.SetInfoText("No items found.");
				}
			}
			else if (provider.Service.Settings.CodeMap.FetchConnectionsToExistingNodes)
			{
				// Runs only when something was found and the setting is on, so it adds a second,
				// combined search over every node in the graph.
				ConnectExistingNodes(transaction, progress, backend);
			}
			bool indexingEnabled = true;
			string treeName = null;
			// Each listed relation kind is checked against its own global-cache index flag; any
			// other kind keeps indexingEnabled true and gets no warning.
			switch (relationKind)
			{
				case CodeMapRelationKind.Calls:
					indexingEnabled = backend.BackendObject.Settings.Indexing.GlobalCache.IndexCallTree;
					treeName = "call";
					break;
				case CodeMapRelationKind.BaseTypes:
					indexingEnabled = backend.BackendObject.Settings.Indexing.GlobalCache.IndexInheritanceTree;
					treeName = "inheritance";
					break;
				case CodeMapRelationKind.Overrides:
					indexingEnabled = backend.BackendObject.Settings.Indexing.GlobalCache.IndexOverrideTree;
					treeName = "override";
					break;
				case CodeMapRelationKind.References:
					indexingEnabled = backend.BackendObject.Settings.Indexing.GlobalCache.IndexDataUses;
					treeName = "data use";
					break;
			}
			if (!indexingEnabled)
			{
				// This warning is set whether or not results were found.
				transaction.SetInfoText("Indexing for the " + treeName + " tree is disabled in Language Options. The results will only include recently modified files.");
			}
		}
		catch (System.Exception ex)
		{
			// Links already created before the failure are not undone here.
			CppLanguageServiceObject.ReportException(ex, true);
		}
	}
}
