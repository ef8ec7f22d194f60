/// <summary>
/// Links all nodes already in a code-map transaction by running one global symbol search keyed by
/// their symbol keys, polling it until it completes while forwarding its message and fraction to
/// the optional progress sink, then creating links from the request's records. The running search
/// is held in CurrentSearch so Abort can cancel it during the wait.
/// </summary>
internal class CodeMapCommandBase2
{
	protected GlobalSymbolSearch CurrentSearch;
	public void Abort()
	{
		GlobalSymbolSearch search = CurrentSearch;
		if (search != null)
		{
			search.Cancel();
		}
	}

	protected void ConnectExistingNodes(GalleRio.ICodeMapTransaction transaction, GalleRio.ICodeMapProgress progress, ProjectJalsaVioBackend backend)
	{
		GalleRio.ICodeMapNode[] allNodes = transaction.GetAllGraphNodes();
		// A null node array skips the search, so no links are made and CurrentSearch is left as it
		// was.
		if (allNodes != null)
		{
			GlobalSymbolSearch.SearchRequest request = new GlobalSymbolSearch.SearchGroupKey
			{
				Kind = (CodeMapRelationKind)12,
				Filters = CollectionHelpers.q1(allNodes, (GalleRio.ICodeMapNode node) => CodeMapBackend.ToSymbolKey(node))
			}.CreateRequest(null);
			GlobalSymbolSearch search = (CurrentSearch = new GlobalSymbolSearch(backend, backend.BackendObject.Settings.Indexing.Search.FindReferencesScope, NavigationLabels.TreeExplorerTitle, new GlobalSymbolSearch.SearchRequest[1] { request }));
			while (true)
			{
				GlobalSymbolSearch.SearchProgress status = search.Poll(500);
				if (status.IsComplete)
				{
					break;
				}
				if (progress != null)
				{
					progress.ReportProgress(status.Message, status.Fraction);
				}
			}
			// Records are read only after the poll loop reports completion.
			CodeMapBackend.CreateLinks(transaction, allNodes, request.Records);
			CurrentSearch = null;
		}
	}
}
