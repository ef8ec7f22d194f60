/*
 * Code map commands that, for each selected C++ node, find the symbol's definition, load the
 * indexed data of the file that holds it, and add related nodes and links to the map.
 * CodeMapCommandBase.Invoke runs this shared path. It filters the selection by language and
 * SupportedNodeTypes, polls a definition search until it completes, and takes the first result
 * file that resolves to a translation unit. It then finds the matching entry in that unit's data
 * and passes it to the subclass's CreateNodes. The subclasses differ only in the node types they
 * accept and in what CreateNodes adds: the enclosing type, a type's members, or a real-time watch
 * entry.
 */
using GalleRio;
using System;
using System.Collections.Generic;
using System.Linq;
using CppLanguageService;

/// <summary>
/// Subclasses supply the accepted node types, the labels and the CreateNodes step; Invoke drives
/// the search and reports the outcome through the transaction.
/// </summary>
abstract class CodeMapCommandBase : CodeMapCommandBase2, ICodeMapCommand
{
	protected readonly CodeMapBackend Provider;
	protected CodeMapCommandBase(CodeMapBackend provider) { Provider = provider; }

	public abstract CodeMapNodeType[] SupportedNodeTypes { get; }
	public abstract string GetName(ICodeMapNode[] selectedNodes);
	/// <summary>
	/// Receives the selected node, the project that ran the search, the resolved translation unit,
	/// the key of the matching entry in data.NodesByIndex, and the loaded data. A null or empty
	/// result counts as nothing found.
	/// </summary>
	protected abstract ICodeMapNode[] CreateNodes(ICodeMapNode node, ProjectJalsaVioBackend workspace, DocumentHandle file, uint nameId, DebugData data, ICodeMapTransaction transaction, ICodeMapProgress progress);

	public abstract string ProgressOpName { get; }

	public void Invoke(ICodeMapTransaction transaction, ICodeMapProgress progress)
	{
		try
		{
			bool nothingFound = true;
			var supportedTypes = SupportedNodeTypes;
			foreach (ICodeMapNode node in transaction.SelectedNodes)
			{
				// Nodes from other language providers, or of a type this command does not handle,
				// are skipped without starting a search.
				if (node.LanguageID != typeof(CppLanguageServiceObject).GUID || !supportedTypes.Contains(node.Type))
					continue;

				// The active project is looked up for each node. If it is not of this kind, Invoke
				// returns immediately, so the rest of the selection is not processed and no info
				// text is set.
				ProjectJalsaVioBackend buildProject = Provider.Service.ProjectManager.GetActiveEngine() as ProjectJalsaVioBackend;
				if (buildProject == null)
					return;

				// The key holds the node's unique ID plus the optional advanced lookup key. It is
				// also used below to pick the matching entry in the loaded data.
				var lookupKey = CodeMapBackend.ToLocationTarget(node);

				GlobalSymbolSearch.SearchRequest operation = new GlobalSymbolSearch.SearchGroupKey()
				{
					ProjectId = lookupKey,
					Kind = CodeMapRelationKind.Definition,
				}.CreateRequest(null);

				// The search is limited to the configured find-references scope, and the same
				// setting decides which hint is shown when nothing is found.
				GlobalSymbolSearch control = new GlobalSymbolSearch(buildProject, buildProject.BackendObject.Settings.Indexing.Search.FindReferencesScope, NavigationLabels.CodeMapTitle, new GlobalSymbolSearch.SearchRequest[] { operation });
				CurrentSearch = control;

				while (true)
				{
					// Each incomplete status is forwarded to the progress sink, if one was given,
					// before polling again.
					GlobalSymbolSearch.SearchProgress status = control.Poll(500);
					if (status.IsComplete)
					{
						DocumentHandle module = default(DocumentHandle);
						ProjectJalsaVioBackend searchRoot = control.SearchRoot;
						// A completed search may have no root or no locations. In that case module
						// stays invalid and the loop ends below.
						if (searchRoot != null && operation.Locations != null && operation.Locations.Length != 0)
						{
							foreach (GlobalSymbolSearch.ProjectSymbol result in operation.Locations)
							{
								string path = result.Location.FileName;
								// Results whose file name is empty or whose file no longer exists
								// are skipped, and the first file that resolves to a valid
								// translation unit is used.
								if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path))
									continue;

								module = searchRoot.LookupTranslationUnit(path, false, default(DocumentHandle), out bool isModule);
								if (module.IsValid())
									break;
							}
						}

						if (!module.IsValid() || searchRoot == null)
							break;

						// Loads the unit's data with symbols, allowing a cached copy. Without a
						// node table there is nothing to match against.
						DebugData data = searchRoot.GetRdbDataBlock(module, null, ParseFlags.IncludeSymbols | ParseFlags.UseCache, true);
						if (data == null || data.NodesByIndex == null)
							break;

						// Matches on entity ID, because the map node only knows its unique ID. The
						// key of the matched pair is the index passed on as nameId.
						var target = data.NodesByIndex.FirstOrDefault(kv => kv.Value.m_NodeID == lookupKey.m_EntityID);
						if (target.Value.m_NodeID == null)
							break;

						ICodeMapNode[] nodes = CreateNodes(node, searchRoot, module, target.Key, data, transaction, progress);
						if (nodes == null || nodes.Length == 0)
							break;

						// Every break leaves the polling loop, but only this path marks the
						// command as having found something.
						nothingFound = false;
						break;
					}
					else if (progress != null)
						progress.ReportProgress(status.Message, status.Fraction);
				}

				// The hint to widen the scope appears only when the search was not already
				// solution-wide.
				if (nothingFound)
				{
					if (buildProject.BackendObject.Settings.Indexing.Search.FindReferencesScope != CppLanguageServiceSettings.ProjectSearchMode.EntireSolution)
						transaction.SetInfoText("No items found. Try expanding reference finding scope to Entire Solution.");
					else
						transaction.SetInfoText("No items found.");
				}
				else if (Provider.Service.Settings.CodeMap.FetchConnectionsToExistingNodes)
					ConnectExistingNodes(transaction, progress, buildProject);

				CurrentSearch = null;
			}
		}
		catch(Exception ex)
		{
			// Failures, including the exception thrown by RealtimeWatchCommand, are reported here
			// and do not propagate to the caller.
			CppLanguageServiceObject.ReportException(ex, true);
		}
	}
}

partial class ContainingTypeCommand : CodeMapCommandBase
{
	public ContainingTypeCommand(CodeMapBackend provider) : base(provider) { }
	// Members (data and methods) and nested types have a containing type to show.
	public override CodeMapNodeType[] SupportedNodeTypes => new CodeMapNodeType[] { CodeMapNodeType.Data, CodeMapNodeType.Method, CodeMapNodeType.Type };
	public override string GetName(ICodeMapNode[] selectedNodes)
	{
		return "Show Containing Type";
	}

	public override string ProgressOpName { get { return "Searching for containing type"; } }

	/// <summary>
	/// Scans every class entry for one whose member list contains nameId. For each such class it
	/// creates or reuses a node whose type comes from the entry's cursor kind, links it to members
	/// already on the map, and links it to the selected node.
	/// </summary>
	protected override ICodeMapNode[] CreateNodes(ICodeMapNode node, ProjectJalsaVioBackend workspace, DocumentHandle file, uint nameId, DebugData data, ICodeMapTransaction transaction, ICodeMapProgress progress)
	{
		if (data == null || data.DatabaseData == null || data.NodesByIndex == null)
			return null;

		List<ICodeMapNode> foundNodes = new List<ICodeMapNode>();
		foreach(var nameDesc in data.DatabaseData.NameInformationByClmLink)
		{
			if(nameDesc.Value.m_NameIDs != null)
			{
				foreach (DebugData.ClassInfo.ClassMember.MemberEntry m in nameDesc.Value.m_NameIDs)
				{
					if (m.m_NameID != nameId)
						continue;

					// A class is abandoned if its node index is missing, its symbol has no entity
					// ID, or its kind maps to Unknown. Scanning then continues with the next
					// class.
					if (!data.NodesByIndex.TryGetValue(nameDesc.Value.m_NodeIndex, out DebugData.SymbolInfo nodeInformation))
						break;

					SymbolLookup symbol = workspace.GetSymbolAt(file, nodeInformation.m_NodeID, nameDesc.Value.m_NodeIndex, false);
					if (symbol.m_EntityID == null)
						break;

					ICodeMapNode resultNode = CodeMapBackend.FindOrCreateNode(transaction, symbol.ToLocationKey(), CodeMapBackend.ToNodeType(nameDesc.Value.m_CursorKind), Provider.Service.Settings.CodeMap.StripScopeFromNodeNames);
					if (resultNode == null)
						break;

					// Only members that already exist as nodes in the transaction get linked; no
					// member nodes are created here.
					foreach (DebugData.ClassInfo.ClassMember.MemberEntry member in nameDesc.Value.m_NameIDs)
					{
						if (!data.NodesByIndex.TryGetValue(member.m_NameID, out var child))
							continue;

						ICodeMapNode childNode = transaction.FindNode(child.m_NodeID);
						if (childNode != null)
							transaction.CreateLinkIfMissing(resultNode, childNode, CodeMapLinkType.Contains);
					}

					foundNodes.Add(resultNode);
					transaction.CreateLinkIfMissing(resultNode, node, CodeMapLinkType.Contains);
					// One match per class is enough. The outer loop still checks the other
					// classes, so a name listed by several classes produces several results.
					break;
				}
			}
		}

		return foundNodes.ToArray();
	}
}

class RealtimeWatchCommand : CodeMapCommandBase
{
	public RealtimeWatchCommand(CodeMapBackend provider) : base(provider) { }

	/// <summary>
	/// When real-time watch is unavailable the list is empty, so Invoke skips every node.
	/// </summary>
	public override CodeMapNodeType[] SupportedNodeTypes
	{
		get
		{
			if (ServiceHost.SettingsManager.GetInstance().IsRealtimeWatchAvailable())
				return new CodeMapNodeType[2] { CodeMapNodeType.Data, CodeMapNodeType.Method };

			return new CodeMapNodeType[0];
		}
	}
	public override string GetName(ICodeMapNode[] selectedNodes) { return "Add to Real-time Watch"; }
	public override string ProgressOpName { get { return "Adding to real-time watch"; } }

	protected override ICodeMapNode[] CreateNodes(ICodeMapNode node, ProjectJalsaVioBackend workspace, DocumentHandle file, uint nameId, DebugData data, ICodeMapTransaction transaction, ICodeMapProgress progress)
	{
		if (!data.NodesByIndex.TryGetValue(nameId, out var dataName))
			throw new Exception("Failed to retireve entity name");

		// Registers the watch by the entity's global ID and display name. No map nodes are added.
		ServiceHost.SettingsManager.GetInstance().AddRealtimeWatch(new VisualGDB.Backend.AdvancedAnalysis.RealtimeWatchRequest.ByClangID() { ClangGlobalID = dataName.m_NodeID, DemangledName = dataName.GetName() });

		return null;
	}
}

class TypeContentsCommand : CodeMapCommandBase
{
	public TypeContentsCommand(CodeMapBackend provider) : base(provider) { }
	public override CodeMapNodeType[] SupportedNodeTypes
	{
		get { return new CodeMapNodeType[1] { CodeMapNodeType.Type }; }
	}
	public override string GetName(ICodeMapNode[] selectedNodes)
	{
		return "Show Type Contents";
	}

	public override string ProgressOpName { get { return "Searching for type contents"; } }

	/// <summary>
	/// Reads the type's own entry, keyed by nameId, and links the selected node to each member
	/// found in the node table. Members whose kind maps to Unknown are skipped, because
	/// FindOrCreateNode returns null for them.
	/// </summary>
	protected override ICodeMapNode[] CreateNodes(ICodeMapNode node, ProjectJalsaVioBackend workspace, DocumentHandle file, uint nameId, DebugData data, ICodeMapTransaction transaction, ICodeMapProgress progress)
	{
		if (data == null || data.DatabaseData == null || data.NodesByIndex == null)
			return null;

		List<ICodeMapNode> foundNodes = new List<ICodeMapNode>();
		if (data.DatabaseData.NameInformationByClmLink.TryGetValue(nameId, out var nameInfo) && nameInfo.m_NameIDs != null)
		{
			foreach (DebugData.ClassInfo.ClassMember.MemberEntry nameInScope in nameInfo.m_NameIDs)
			{
				if (!data.NodesByIndex.TryGetValue(nameInScope.m_NameID, out var nodeInfo))
					continue;

				ICodeMapNode child = CodeMapBackend.FindOrCreateNode(transaction, nodeInfo.GetLocationKey(), CodeMapBackend.ToNodeType(nameInScope.m_CursorKind), Provider.Service.Settings.CodeMap.StripScopeFromNodeNames);
				if (child == null)
					continue;

				foundNodes.Add(child);
				transaction.CreateLinkIfMissing(node, child, CodeMapLinkType.Contains);
			}
		}

		return foundNodes.ToArray();
	}
}
