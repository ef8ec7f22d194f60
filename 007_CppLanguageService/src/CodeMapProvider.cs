/*
 * Connects the C++ engine to the code map. It builds a fixed command list, answers
 * go-to-definition by queuing a definition search on the UI thread, and converts between code-map
 * nodes and graph identities, symbol kinds and node types, and link kinds and link types.
 * CreateIdentity and GetOrCreateNode share a "???" marker so that a location ID that is present
 * but empty survives the trip through a node.
 */
using GalleRio;
using System;
using System.Collections.Generic;
using System.Linq;
using CppEngine.Statements;
using CppLanguageService;
using System.Windows.Forms;

class CodeMapProvider : CodeMapProviderBase
{
	private readonly Guid m_LanguageID;
	internal readonly CppLanguageEngine Host;
	private ICodeMapCommand[] m_Commands;

	public CodeMapProvider(CppLanguageEngine language)
	{
		m_LanguageID = language.languageServiceId;
		Host = language;
		// The eight link commands differ only in node types, link kind and the Reverse flag, so
		// each relation appears in both directions, e.g. Calls for called functions and Calls |
		// Reverse for callers. The array is built once, and Commands returns it as-is.
		m_Commands = new ICodeMapCommand[]
		{
			new CodeMapLinkCommand(this, CodeMapNodeType.Call, CodeMapNodeType.Call, CodeMapLinkKind.Calls, CodeMapLinkType.Call, false, "Show Called Functions", "Locating called functions"),
			new CodeMapLinkCommand(this, CodeMapNodeType.Call, CodeMapNodeType.Call, CodeMapLinkKind.Calls | CodeMapLinkKind.Reverse, CodeMapLinkType.Call, true, "Show Functions Calling This", "Locating calling functions"),
			new CodeMapLinkCommand(this, CodeMapNodeType.Call, CodeMapNodeType.Call, CodeMapLinkKind.Overrides, CodeMapLinkType.Override, false, "Show Overridden Methods", "Locating overridden methods"),
			new CodeMapLinkCommand(this, CodeMapNodeType.Call, CodeMapNodeType.Call, CodeMapLinkKind.Overrides | CodeMapLinkKind.Reverse, CodeMapLinkType.Override, true, "Show Methods Overriding This", "Locating overriding functions"),
			new CodeMapLinkCommand(this, CodeMapNodeType.Type, CodeMapNodeType.Type, CodeMapLinkKind.BaseTypes, CodeMapLinkType.Inheritance, false, "Show Base Types", "Locating base types"),
			new CodeMapLinkCommand(this, CodeMapNodeType.Type, CodeMapNodeType.Type, CodeMapLinkKind.BaseTypes | CodeMapLinkKind.Reverse, CodeMapLinkType.Inheritance, true, "Show Derived Types", "Locating derived types"),
			new CodeMapLinkCommand(this, CodeMapNodeType.Call, CodeMapNodeType.Data, CodeMapLinkKind.DataReferences, CodeMapLinkType.DataAccess, false, "Show Referenced Data", "Locating referenced data"),
			new CodeMapLinkCommand(this, CodeMapNodeType.Data, CodeMapNodeType.Call, CodeMapLinkKind.DataReferences | CodeMapLinkKind.Reverse, CodeMapLinkType.DataAccess, true, "Show Functions Referencing This", "Locating referencing functions"),
			new ContainingTypeCommand(this),
			new TypeContentsCommand(this),
			new RealTimeWatchCommand(this),
		};
	}

	/// <summary>
	/// Only the first C++ node is handled. It returns true as soon as the navigation request is
	/// posted, without waiting for the search, which uses FindDefinitionScope. It returns false
	/// when there is no C++ node or no active backend project.
	/// </summary>
	private bool GoToDefinition(ICodeMapNode[] nodes)
	{
		foreach (var node in nodes)
		{
			if (node.LanguageID != typeof(CppLanguageEngine).GUID)
				continue;

			var backend = Host.projectManager.GetActiveProject() as JalsaVioBackend;
			if (backend == null)
				return false;

			var identity = CreateIdentity(node);
			var group = new GlobalSymbolSearch.SymbolGroup(new GlobalSymbolSearch.SymbolDefinition { Symbol = identity, Kind = CodeMapLinkKind.Definition }, null);
			var search = new GlobalSymbolSearch(backend, backend.HostInstance.Settings.Indexing.Search.FindDefinitionScope, new GlobalSymbolSearch.SymbolGroup[] { group });

			backend.HostInstance.PostToUi(() =>
			{
				var update = new NodeUpdate
				{
					ID = identity.UniqueID,
					Kind = identity.HasLocationSearchID ? NavigationKind.ByLocationID : NavigationKind.ByUniqueID,
					Name = node.Name
				};
				backend.HostInstance.pendingQueue.Enqueue(backend, search, update, group, false, true);
			});
			return true;
		}

		return false;
	}

	CodeMapGoToHandler CodeMapProviderBase.GoToHandler => new CodeMapGoToHandler(GoToDefinition);

	public ICodeMapCommand[] Commands => m_Commands;

	public Guid ProviderId => m_LanguageID;

	public int Priority => 1792;

	public int Capabilities => 32774;

	public bool ShowBackupCommand => Host.Settings.CodeMap.AlwaysShowBackupCommand;

	/// <summary>
	/// hasLocationID is computed before "???" is cleared, so a node marked "???" yields
	/// HasLocationSearchID true with a null LocationSearchID; GetOrCreateNode writes "???" back in
	/// exactly that case.
	/// </summary>
	public static GraphModel.NodeIdentity CreateIdentity(ICodeMapNode node)
	{
		string locationID = node.IDForLocationSearches;
		bool hasLocationID = !string.IsNullOrEmpty(locationID);
		if (locationID == "???")
			locationID = null;

		return new GraphModel.NodeIdentity { UniqueID = node.UniqueID, LocationSearchID = locationID, HasLocationSearchID = hasLocationID };
	}

	internal static CodeMapNodeType ToNodeType(SymbolKind kind)
	{
		// Call-relevant kinds are tested first; unlisted kinds give None, for which
		// GetOrCreateNode creates no node.
		if (CallHierarchyTree.IsCallRelevant(kind))
			return CodeMapNodeType.Call;

		switch (kind)
		{
			case SymbolKind.Class:
			case SymbolKind.Struct:
				return CodeMapNodeType.Type;
			case SymbolKind.Variable:
			case SymbolKind.Field:
			case SymbolKind.GlobalVariable:
			case SymbolKind.StaticField:
			case SymbolKind.LocalVariable:
			case SymbolKind.Parameter:
				return CodeMapNodeType.Data;
			default:
				return CodeMapNodeType.None;
		}
	}

	internal static ICodeMapNode GetOrCreateNode(ICodeMapTransaction transaction, GraphModel.NodeIdentity identity, CodeMapNodeType type, bool stripScope)
	{
		if (type == CodeMapNodeType.None)
			return null;

		// An existing node is returned unchanged; name, description, type and location ID are set
		// only on creation.
		ICodeMapNode node = transaction.FindNode(identity.UniqueID);
		if (node == null)
		{
			node = transaction.CreateNode(identity.UniqueID);
			// With scope stripping, the short name is displayed and the full name is kept as
			// Description.
			if (stripScope)
			{
				node.Name = CallGraph.IdentifierName.StripScope(identity.GetName(), null, 0);
				node.Description = identity.GetName();
			}
			else
				node.Name = identity.GetName();

			node.Type = type;
			if (identity.HasLocationSearchID)
				node.IDForLocationSearches = string.IsNullOrEmpty(identity.LocationSearchID) ? "???" : identity.LocationSearchID;
		}

		return node;
	}

	internal static GraphModel.GraphNode CreateLinkQuery(ICodeMapNode node)
	{
		GraphModel.NodeIdentity identity = CreateIdentity(node);
		var result = new GraphModel.GraphNode { HasLocationSearchID = identity.HasLocationSearchID, UniqueID = identity.UniqueID };

		// Call nodes ask for calls, overrides and data references, and Type nodes for base types;
		// any other type leaves LinkKinds at its default.
		var type = node.Type;
		if (type == CodeMapNodeType.Call)
			result.LinkKinds = FileHandle.Calls | FileHandle.Overrides | FileHandle.DataReferences;
		else if (type == CodeMapNodeType.Type)
			result.LinkKinds = FileHandle.BaseTypes;

		return result;
	}

	internal static void ApplyLinks(ICodeMapTransaction transaction, ICodeMapNode[] nodes, IEnumerable<GlobalSymbolSearch.SymbolLocation> links)
	{
		if (links == null)
			return;

		foreach (var link in links)
		{
			// Column is the source index and Line the target index into nodes; links with either
			// index out of range, or whose FileId maps to None, are ignored.
			if (link.Column >= 0 && link.Column < nodes.Length && link.Line >= 0 && link.Line < nodes.Length)
			{
				CodeMapLinkType linkType = ToLinkType(link.FileId);
				if (linkType != CodeMapLinkType.None)
					transaction.CreateLinkIfMissing(nodes[link.Column], nodes[link.Line], linkType);
			}
		}
	}

	internal static CodeMapLinkType ToLinkType(FileHandle kind)
	{
		// Matching is by exact value, so any other value, such as combined flags, gives None.
		switch (kind)
		{
			case FileHandle.Calls:
				return CodeMapLinkType.Call;
			case FileHandle.Overrides:
				return CodeMapLinkType.Override;
			case FileHandle.BaseTypes:
				return CodeMapLinkType.Inheritance;
			case FileHandle.DataReferences:
				return CodeMapLinkType.DataAccess;
			default:
				return CodeMapLinkType.None;
		}
	}
}
