/*
 * Provides the C++ code map backend. The constructor builds a fixed command list: eight
 * LinkReferencesCommand instances, each pairing a relation kind (optionally reversed) with a link
 * type, followed by the containing-type, type-contents and real-time-watch commands. The static
 * helpers translate between map nodes and the index. ToLocationTarget and FindOrCreateNode
 * round-trip the search key through the node's IDForLocationSearches string, ToNodeType and
 * ToLinkType map symbol and relation kinds onto map categories, and CreateLinks turns index-based
 * relation records into links. HandleGoTo starts a definition search for the first C++ node and
 * reports whether it started one.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using GalleRio;
using CppLanguageService;

internal class CodeMapBackend : ICodeMapBackend
{
	/// <summary>
	/// Copied from the service's command GUID and exposed as ProviderId.
	/// </summary>
	private readonly Guid guid;
	internal readonly CppLanguageServiceObject Service;
	ICodeMapCommand[] commands;

	public CodeMapBackend(CppLanguageServiceObject languageService)
	{
		guid = languageService.ExtensionCommandGuid;
		Service = languageService;
		// The order here is the order exposed through Commands. Each LinkReferencesCommand
		// receives source and target node types, the relation to search, the link type to draw, a
		// flag that is true exactly for the Reverse relations, and its menu and progress labels.
		commands = new ICodeMapCommand[]
		{
			new LinkReferencesCommand(this, CodeMapNodeType.Method, CodeMapNodeType.Method, CodeMapRelationKind.Calls, CodeMapLinkType.Calls, false, "Show Called Functions", "Locating called functions"),
			new LinkReferencesCommand(this, CodeMapNodeType.Method, CodeMapNodeType.Method, CodeMapRelationKind.Calls | CodeMapRelationKind.Reverse, CodeMapLinkType.Calls, true, "Show Functions Calling This", "Locating calling functions"),
			new LinkReferencesCommand(this, CodeMapNodeType.Method, CodeMapNodeType.Method, CodeMapRelationKind.Overrides, CodeMapLinkType.Overrides, false, "Show Overridden Methods", "Locating overridden methods"),
			new LinkReferencesCommand(this, CodeMapNodeType.Method, CodeMapNodeType.Method, CodeMapRelationKind.Overrides | CodeMapRelationKind.Reverse, CodeMapLinkType.Overrides, true, "Show Methods Overriding This", "Locating overriding functions"),
			new LinkReferencesCommand(this, CodeMapNodeType.Type, CodeMapNodeType.Type, CodeMapRelationKind.BaseTypes, CodeMapLinkType.InheritsFrom, false, "Show Base Types", "Locating base types"),
			new LinkReferencesCommand(this, CodeMapNodeType.Type, CodeMapNodeType.Type, CodeMapRelationKind.BaseTypes | CodeMapRelationKind.Reverse, CodeMapLinkType.InheritsFrom, true, "Show Derived Types", "Locating derived types"),
			new LinkReferencesCommand(this, CodeMapNodeType.Method, CodeMapNodeType.Data, CodeMapRelationKind.References, CodeMapLinkType.ReferencesData, false, "Show Referenced Data", "Locating referenced data"),
			new LinkReferencesCommand(this, CodeMapNodeType.Data, CodeMapNodeType.Method, CodeMapRelationKind.References | CodeMapRelationKind.Reverse, CodeMapLinkType.ReferencesData, true, "Show Functions Referencing This", "Locating referencing functions"),
			new ContainingTypeCommand(this),
			new TypeContentsCommand(this),
			new RealtimeWatchCommand(this)
		};
	}

	#region Go To Definition handling

	/// <summary>
	/// Acts only on the first C++ node in the selection, and any later nodes are ignored. Returns
	/// false when there is no C++ node or the active project is not of the expected kind.
	/// </summary>
	bool HandleGoTo(ICodeMapNode[] selectedNodes)
	{
		foreach (var sym in selectedNodes)
		{
			if (sym.LanguageID != typeof(CppLanguageServiceObject).GUID)
				continue;

			ProjectJalsaVioBackend workspace = Service.ProjectManager.GetActiveEngine() as ProjectJalsaVioBackend;
			if (workspace == null)
				return false;

			DirectoryMatcher.LocationKey lookupKey = ToLocationTarget(sym);

			GlobalSymbolSearch.SearchRequest operation = new GlobalSymbolSearch.SearchRequest(new GlobalSymbolSearch.SearchGroupKey()
			{
				ProjectId = lookupKey,
				Kind = CodeMapRelationKind.Definition,
			}, null);

			// Uses the find-definition scope, whereas the command searches use the find-references
			// scope.
			GlobalSymbolSearch control = new GlobalSymbolSearch(workspace, workspace.BackendObject.Settings.Indexing.Search.FindDefinitionScope,
				NavigationLabels.CodeMapTitle, new GlobalSymbolSearch.SearchRequest[] { operation });

			// The search is started through the backend object's BeginInvoke, and the method
			// returns true without waiting for any result.
			workspace.BackendObject.BeginInvoke(new ThreadStart(delegate
			{
				// The advanced-search flag decides whether the symbol is looked up by key or by
				// ID.
				var symLocation = new SymbolLookup() { m_EntityID = lookupKey.m_EntityID, m_DefinitionKind = lookupKey.m_UseAdvancedSearch ? SymbolSourceKind.ByLookupKey : SymbolSourceKind.ById };
				workspace.BackendObject.SymbolFindController.StartMultiProjectSearch(workspace, control, symLocation, operation, SymbolFindResultsManager.ActivationReason.GoToCodeMapEntity, false);
			}));

			return true;
		}

		return false;
	}

	CodeMapGoToHandler ICodeMapBackend.GoToHandler
	{
		get { return new CodeMapGoToHandler(HandleGoTo); }
	}

	#endregion


	public ICodeMapCommand[] Commands { get { return commands; } }

	public Guid ProviderId { get { return guid; } }

	/// <summary>
	/// Evaluates to 1792.
	/// </summary>
	public int Priority { get { return 7 << 8; } }

	/// <summary>
	/// A non-empty IDForLocationSearches turns on advanced search. The "???" marker that
	/// FindOrCreateNode stores for an empty lookup key keeps advanced search on but is passed on as
	/// a null key. The round trip is therefore: empty key with advanced search, then "???", then a
	/// null key with advanced search.
	/// </summary>
	public static DirectoryMatcher.LocationKey ToLocationTarget(ICodeMapNode node)
	{
		string searchId = node.IDForLocationSearches;
		bool useAdvancedSearch = !string.IsNullOrEmpty(searchId);
		if (searchId == "???")
			searchId = null;

		return new DirectoryMatcher.LocationKey(node.UniqueID, useAdvancedSearch, searchId);
	}

	/// <summary>
	/// Any function kind recognised by CodeQueries becomes Method before the switch. Kinds not
	/// listed map to Unknown, which FindOrCreateNode rejects.
	/// </summary>
	internal static CodeMapNodeType ToNodeType(SymbolKind kind)
	{
		if (CodeQueries.IsFunctionKind(kind))
			return CodeMapNodeType.Method;

		switch (kind)
		{
			case SymbolKind.Class:
			case SymbolKind.Struct:
			case SymbolKind.Union:
			case SymbolKind.Enum:
			case SymbolKind.TypeAlias:
				return CodeMapNodeType.Type;
			case SymbolKind.Variable:
			case SymbolKind.Field:
			case SymbolKind.StaticField:
			case SymbolKind.GlobalVariable:
			case SymbolKind.StaticVariable:
			case SymbolKind.Constant:
				return CodeMapNodeType.Data;
			default:
				return CodeMapNodeType.Unknown;
		}
	}

	/// <summary>
	/// Reuses a node already in the transaction with the same entity ID, so repeated commands do
	/// not duplicate nodes. Name, type and search key are set only when the node is created.
	/// Returns null for Unknown types.
	/// </summary>
	internal static ICodeMapNode FindOrCreateNode(ICodeMapTransaction transaction, DirectoryMatcher.LocationKey lookupKey, CodeMapNodeType nodeType, bool stripNames)
	{
		if (nodeType == CodeMapNodeType.Unknown)
			return null;

		ICodeMapNode node = transaction.FindNode(lookupKey.m_EntityID);
		if (node == null)
		{
			node = transaction.CreateNode(lookupKey.m_EntityID);
			// With stripping on, the label is the short name and the full prettified name moves to
			// the description.
			if (stripNames)
			{
				node.Name = NameFormatter.GetNameByEntityID(lookupKey.m_EntityID, MemberFlags.ShortName);
				node.Description = lookupKey.GetPrettifiedName();
			}
			else
				node.Name = lookupKey.GetPrettifiedName();
			node.Type = nodeType;
			if (lookupKey.m_UseAdvancedSearch)
				node.IDForLocationSearches = string.IsNullOrEmpty(lookupKey.m_DefDepLookupKey) ? "???" : lookupKey.m_DefDepLookupKey;
		}

		return node;
	}

	public int Order { get { return 32774; } }

	/// <summary>
	/// The requested relations depend on the node type: methods ask for calls, overrides and
	/// references, types for derivation, and all other types keep the descriptor's default
	/// Relations.
	/// </summary>
	internal static DirectoryMatcher.NodeDescriptor ToSymbolKey(ICodeMapNode node)
	{
		DirectoryMatcher.LocationKey lookupKey = ToLocationTarget(node);
		DirectoryMatcher.NodeDescriptor descriptor = new DirectoryMatcher.NodeDescriptor() { UseAdvancedSearch = lookupKey.m_UseAdvancedSearch, EntityID = lookupKey.m_EntityID };

		switch (node.Type)
		{
			case CodeMapNodeType.Method:
				descriptor.Relations = RelationKind.Calls | RelationKind.Overrides | RelationKind.RefersTo;
				break;
			case CodeMapNodeType.Type:
				descriptor.Relations = RelationKind.Derives;
				break;
		}

		return descriptor;
	}

	/// <summary>
	/// Each record's Length and Start are used as indices into nodesByIndex, giving the link's
	/// source and target. Records with either index out of range, or whose kind maps to Unknown,
	/// are skipped, and a null sequence adds nothing.
	/// </summary>
	internal static void CreateLinks(ICodeMapTransaction transaction, ICodeMapNode[] nodesByIndex, IEnumerable<GlobalSymbolSearch.SymbolRecord> relations)
	{
		if (relations == null)
			return;

		foreach (GlobalSymbolSearch.SymbolRecord op in relations)
		{
			if (op.Length < 0 || op.Length >= nodesByIndex.Length || op.Start < 0 || op.Start >= nodesByIndex.Length)
				continue;

			CodeMapLinkType type = ToLinkType(op.Kind);
			if (type != CodeMapLinkType.Unknown)
				transaction.CreateLinkIfMissing(nodesByIndex[op.Length], nodesByIndex[op.Start], type);
		}
	}

	internal static CodeMapLinkType ToLinkType(RelationKind type)
	{
		switch (type)
		{
			case RelationKind.Calls: return CodeMapLinkType.Calls;
			case RelationKind.Overrides: return CodeMapLinkType.Overrides;
			case RelationKind.Derives: return CodeMapLinkType.InheritsFrom;
			case RelationKind.RefersTo: return CodeMapLinkType.ReferencesData;
			default: return CodeMapLinkType.Unknown;
		}
	}

	/// <summary>
	/// Controlled only by the AlwaysShowBackupCommand setting.
	/// </summary>
	public bool IsEnabled { get { return Service.Settings.CodeMap.AlwaysShowBackupCommand; } }
}
