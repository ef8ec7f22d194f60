/*
 * Expands a selected C++ node in a code map by resolving it back to its indexed declaration and
 * handing that entity to a command-specific collector. The shared Invoke starts a definition
 * search for the node and polls it while forwarding progress. It then resolves the first result
 * whose file exists on disk, loads that file's CallGraph and finds the identifier whose GlobalID
 * equals the node's UniqueID. Subclasses declare which node types they accept and implement
 * CollectNodes, which either adds nodes and links to the transaction or, for the watch command,
 * passes the entity to the UI dispatcher.
 */
using CppEngine.Statements;
using CppLanguageService;
using GalleRio;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VisualGDB.Add_In.Tool_Windows.WPF.RealTimeWatch;

abstract class CodeMapCommandBase : CodeMapOperation, ICodeMapCommand
{		
	protected readonly CodeMapProvider Provider;

	protected CodeMapCommandBase(CodeMapProvider provider)
	{			
		Provider = provider;			
	}

	public abstract CodeMapNodeType[] SupportedNodeTypes { get; }
	public abstract string GetName(ICodeMapNode[] selectedNodes);
	public abstract string ProgressOpName { get; }

	/// <summary>
	/// initialFile is the resolved file, and selectedEntityHandle is the key of the matching entry
	/// in graph.Identifiers. Returning null or an empty array leaves the not-found message in
	/// place.
	/// </summary>
	protected abstract ICodeMapNode[] CollectNodes(ICodeMapNode target, JalsaVioBackend backend, FileIdentity initialFile, uint selectedEntityHandle, CallGraph graph, ICodeMapTransaction backupTransaction, ICodeMapProgress progress);

	public void Invoke(ICodeMapTransaction backupTransaction, ICodeMapProgress progress)
	{
		try
		{
			bool showNotFound = true;
			var supportedNodes = SupportedNodeTypes;

			// Nodes of other languages or unsupported types are skipped; each remaining node runs
			// its own search and may get its own message.
			foreach (var selectedNode in backupTransaction.SelectedNodes)
				if (selectedNode.LanguageID == typeof(CppLanguageEngine).GUID && supportedNodes.Contains(selectedNode.Type))
				{
					// Without an active backend project the whole command returns, and later
					// selected nodes are not processed.
					var src = Provider.Host.projectManager.GetActiveProject() as JalsaVioBackend;
					if (src == null)
						return;

					var idBook = CodeMapProvider.CreateIdentity(selectedNode);

					var definition = new GlobalSymbolSearch.SymbolDefinition { Symbol = idBook, Kind = CodeMapLinkKind.Definition };
					GlobalSymbolSearch.SymbolGroup pr = definition.CreateGroup(null);

					GlobalSymbolSearch rebaser = new GlobalSymbolSearch(src, src.HostInstance.Settings.Indexing.Search.FindReferencesScope, new GlobalSymbolSearch.SymbolGroup[] { pr });
					ActiveJob = rebaser;

					// Every branch inside the completion check ends with break, so the loop exits
					// exactly once, when the search completes; earlier results only feed progress
					// reports.
					while (true)
					{
						var newProgress = rebaser.GetNextResult(500);
						if (newProgress.IsComplete)
						{
							FileIdentity sr = default(FileIdentity);

							//Find the file with the returned entity
							var rebase_src = rebaser.CurrentProject;
							if (rebase_src != null && pr.Results != null && pr.Results.Length != 0)
							{
								foreach (var tu in pr.Results)
								{
									string path = tu.Symbol.Path;
									// Results with an empty path or no file on disk are skipped,
									// and the first path the project resolves to a valid file
									// wins.
									if (!string.IsNullOrEmpty(path) && File.Exists(path))
									{
										sr = rebase_src.LookupSourceFile(path, false, default(FileIdentity), out var valid);
										if (sr.IsValid())
											break;
									}
								}
							}

							if (!sr.IsValid() || rebase_src == null)
							{
								break;
							}

							CallGraph psiCallsite = rebase_src.GetExtendedRdbData(sr, null, DeclarationFlags.IncludeStructure, true);
							if (psiCallsite == null || psiCallsite.Identifiers == null)
								break;

							// The pair's Key is the per-file handle the collectors use; a null
							// GlobalID means no identifier matched and nothing is collected.
							var selectedCall = psiCallsite.Identifiers.FirstOrDefault(x => x.Value.GlobalID == idBook.UniqueID);
							if (selectedCall.Value.GlobalID == null)
								break;

							var newNodes = CollectNodes(selectedNode, rebase_src, sr, selectedCall.Key, psiCallsite, backupTransaction, progress);

							if (newNodes != null && newNodes.Length > 0)
							{
								showNotFound = false;
								break;
							}

							break;
						}

						if (progress != null)
							progress.ReportProgress(newProgress.Text, newProgress.Progress);
					}

					// The scope hint is added only when reference search is not already
					// EntireSolution; RunGraphQuery runs only when something was found and
					// FetchConnectionsToExistingNodes is on.
					if (showNotFound)
					{
						if (src.HostInstance.Settings.Indexing.Search.FindReferencesScope != CppLanguageServiceSettings.ProjectSearchMode.EntireSolution)
							backupTransaction.SetInfoText("No items found. Try expanding reference finding scope to Entire Solution.");
						else
							backupTransaction.SetInfoText("No items found.");
					}
					else if (Provider.Host.Settings.CodeMap.FetchConnectionsToExistingNodes)
						RunGraphQuery(backupTransaction, progress, src);

					ActiveJob = null;
				}
		}
		catch (Exception ex)
		{
			// Failures, including the watch command's missing-entity exception, are reported
			// through the engine instead of reaching the code map.
			CppLanguageEngine.ReportException(ex, true);
		}
	}
}

/// <summary>
/// Adds every block of the file graph that lists the selected entity as a member as a node, linked
/// to the target.
/// </summary>
class ContainingTypeCommand : CodeMapCommandBase
{
	public ContainingTypeCommand(CodeMapProvider owner) : base(owner) { }
	public override CodeMapNodeType[] SupportedNodeTypes => new CodeMapNodeType[] { CodeMapNodeType.Data, CodeMapNodeType.Call, CodeMapNodeType.Type };
	public override string GetName(ICodeMapNode[] selectedNodes) => "Show Containing Type";
	public override string ProgressOpName => "Searching for containing type";
	protected override ICodeMapNode[] CollectNodes(ICodeMapNode target, JalsaVioBackend backend, FileIdentity initialFile, uint selectedEntityHandle, CallGraph graph, ICodeMapTransaction backupTransaction, ICodeMapProgress progress)
	{
		if (graph == null || graph.Blocks == null || graph.Identifiers == null)
			return null;

		List<ICodeMapNode> ret = new List<ICodeMapNode>();

		// All entries are scanned because blocks are keyed by container, not by member. The inner
		// break stops at the first matching member of a block, so each block adds at most one
		// node, and a failed lookup skips only that block.
		foreach (var entry in graph.Blocks.Entries)
			if (entry.Value.Members != null)
				foreach (var b in entry.Value.Members)
					if (b.TargetIndex == selectedEntityHandle)
					{
						if (!graph.Identifiers.TryGetValue(entry.Value.IdentifierIndex, out var parent))
							break;

						NodeUpdate parentSpan = backend.GetFileIndexData(initialFile, parent.GlobalID, entry.Value.IdentifierIndex);
						if (parentSpan.ID == null)
							break;

						ICodeMapNode node = CodeMapProvider.GetOrCreateNode(backupTransaction, parentSpan.GetNodeIdentity(), CodeMapProvider.ToNodeType(entry.Value.Kind),
							Provider.Host.Settings.CodeMap.StripScopeFromNodeNames);

						if (node == null)
							break;

						// The container is also linked to each sibling member that already has a
						// node in the transaction, so earlier expanded members attach to it.
						foreach (var other in entry.Value.Members)
							if (graph.Identifiers.TryGetValue(other.TargetIndex, out var otherName))
							{
								var targetNode = backupTransaction.FindNode(otherName.GlobalID);
								if (targetNode != null)
									backupTransaction.CreateLinkIfMissing(node, targetNode, CodeMapLinkType.Instantiation);
							}

						ret.Add(node);
						backupTransaction.CreateLinkIfMissing(node, target, CodeMapLinkType.Instantiation);
						break;
					}

		return ret.ToArray();
	}
}

class RealTimeWatchCommand : CodeMapCommandBase
{
	public RealTimeWatchCommand(CodeMapProvider owner) : base(owner) { }

	/// <summary>
	/// When real-time watch is unavailable this is empty, so Invoke skips every node; CollectNodes
	/// adds no nodes and only forwards the global ID and demangled name.
	/// </summary>
	public override CodeMapNodeType[] SupportedNodeTypes => BackgroundDispatcher.UiDispatcher.GetSingleton().IsRealtimeWatchAvailable() ? new CodeMapNodeType[] { CodeMapNodeType.Data, CodeMapNodeType.Call } : new CodeMapNodeType[0];
	
	public override string GetName(ICodeMapNode[] selectedNodes) => "Add to Real-time Watch";
	public override string ProgressOpName => "Adding to real-time watch";

	protected override ICodeMapNode[] CollectNodes(ICodeMapNode target, JalsaVioBackend backend, FileIdentity initialFile, uint selectedEntityHandle, CallGraph graph, ICodeMapTransaction backupTransaction, ICodeMapProgress progress)
	{
		if (!graph.Identifiers.TryGetValue(selectedEntityHandle, out var selectedEntity))
			throw new Exception("Failed to retireve entity name");

		BackgroundDispatcher.UiDispatcher.GetSingleton().AddToRealtimeWatch(new RealtimeWatchRequest.ByClangID() { ClangGlobalID = selectedEntity.GlobalID, DemangledName = selectedEntity.GetDemangledName() });
		return null;
	}
}

class TypeContentsCommand : CodeMapCommandBase
{
	public TypeContentsCommand(CodeMapProvider owner) : base(owner) { }
	public override CodeMapNodeType[] SupportedNodeTypes => new CodeMapNodeType[] { CodeMapNodeType.Type };
	public override string GetName(ICodeMapNode[] selectedNodes) => "Show Type Contents";
	public override string ProgressOpName => "Searching for type contents";
	protected override ICodeMapNode[] CollectNodes(ICodeMapNode target, JalsaVioBackend backend, FileIdentity initialFile, uint selectedEntityHandle, CallGraph graph, ICodeMapTransaction backupTransaction, ICodeMapProgress progress)
	{
		if (graph == null || graph.Blocks == null || graph.Identifiers == null)
			return null;

		List <ICodeMapNode>  ret = new List<ICodeMapNode>();

		// The selected handle keys the type's own block; members without an identifier, or whose
		// TargetKind maps to None, produce no node. Links go from type to member, the same
		// container-to-member direction as ContainingTypeCommand.
		if (graph.Blocks.Entries.TryGetValue(selectedEntityHandle, out var typeEntry) && typeEntry.Members != null)
			foreach (var member in typeEntry.Members)
				if (graph.Identifiers.TryGetValue(member.TargetIndex, out var pse))
				{
					ICodeMapNode memberNode = CodeMapProvider.GetOrCreateNode(backupTransaction, pse.GetNodeIdentity(), CodeMapProvider.ToNodeType(member.TargetKind),
						Provider.Host.Settings.CodeMap.StripScopeFromNodeNames);
					if (memberNode != null)
					{
						ret.Add(memberNode);
						backupTransaction.CreateLinkIfMissing(target, memberNode, CodeMapLinkType.Instantiation);
					}
				}

		return ret.ToArray();
	}
}
