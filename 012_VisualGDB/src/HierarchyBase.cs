/*
 * Exposes a tree of ProjectItem2 objects to the Visual Studio shell as an IVsUIHierarchy, handling
 * properties, commands, context menus, saving, deletion, clipboard and drag-and-drop. Each tree
 * item is wrapped in a HierarchyNode with a numeric item ID. TrackNodeRecursively and ForgetNode
 * keep the ID and path lookup tables in step with the items' child collections, and collection
 * changes are relayed to advised IVsHierarchyEvents sinks. Documents opened outside the tree get
 * IDs from the same counter through GetOrAddItemId. Commands are resolved through per-group maps
 * from command ID to an enum value or an ItemCookie, either here or in a CommandTarget built for
 * the selection when a context menu opens.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using System.Threading;
using System.Windows.Forms;
using System.Linq;
using System.Runtime.InteropServices;
using MeldeTia.Tools;
using Microsoft.Build.Construction;
using Microsoft.Build.Exceptions;
using VisualGDB.VSPackage;
using System.IO;
using System.Collections.Specialized;
using System.Text;
using IServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;
using IDataObject = Microsoft.VisualStudio.OLE.Interop.IDataObject;
using IDropSource = Microsoft.VisualStudio.Shell.Interop.IDropSource;
using POINTS = Microsoft.VisualStudio.Shell.Interop.POINTS;
using OleConstants = Microsoft.VisualStudio.OLE.Interop.Constants;

//This class provides IVsHierarchy implementation for VSIP projects.
[ComVisible(true)]
public abstract class HierarchyBase : IVsUIHierarchy, IVsPersistHierarchyItem2, IVsHierarchyDeleteHandler, IVsHierarchyDropDataSource, IVsHierarchyDropDataTarget, IVsUIHierWinClipboardHelperEvents, IDisposable
{
	/// <summary>
	/// Root wrapper, always registered under RootItemId; RebuildRoot swaps its item in place so the
	/// root ID never changes.
	/// </summary>
	readonly HierarchyNode m_RootNode;
	/// <summary>
	/// Both providers are set together in SetSite; siteServiceProvider wraps serviceProvider for
	/// the managed GetService calls made through GetService4.
	/// </summary>
	protected IServiceProvider serviceProvider;
	protected Microsoft.VisualStudio.Shell.ServiceProvider siteServiceProvider;

	//This is the code for S_OK
	internal const int SuccessCode = 0;
	/// <summary>
	/// Most methods here return FailCode for a generic failure and NotImplementedCode for requests
	/// they leave to the shell.
	/// </summary>
	internal const int NotImplementedCode = unchecked((int)0x80004001);
	internal const int FailCode = unchecked((int)0x80004005);

	/// <summary>
	/// Shell item IDs for the hierarchy root and for no item (0xFFFFFFFE and 0xFFFFFFFF);
	/// ItemIdToVariant turns them into -2 and -1 when boxed.
	/// </summary>
	internal const uint RootItemId = unchecked(((uint)-2));
	internal const uint NilItemId = unchecked(((uint)-1));

	/// <summary>
	/// Menu IDs used with the shell's main menu group by ShowContextMenuForSelection when the
	/// selected items supply no menu of their own.
	/// </summary>
	private const int ProjectNodeMenuId = 0x402;
	private const int ProjectItemMenuId = 0x417;
	private const int MultiItemMenuId = 0x419;
	private const int FolderNodeMenuId = 0x431;

	/// <summary>
	/// Parent hierarchy and item ID given to the root through SetProperty and reported back by
	/// GetProperty; OpenItemEditor uses them as the owner of the editors it opens.
	/// </summary>
	IVsHierarchy siteHierarchy;

	int SiteHierarchyitemid;
	/// <summary>
	/// Nesting depth of live UpdateScope instances; open documents are re-matched to item IDs only
	/// when it falls back to zero.
	/// </summary>
	int m_MonikerCount = 0;
	ImageList m_ImageList;

	public readonly Guid typeGuid;
	readonly Type[] m_CommandTypes;

	/// <summary>
	/// Caption set through SetProperty for any item ID; once set, GetLocatorProperty returns it as
	/// the caption for every locator-only item.
	/// </summary>
	string m_ItemName;
	bool m_WaitForSpecificVersion;

	public readonly RunningDocumentTracker documentManager;
	/// <summary>
	/// This hierarchy's owner package
	/// </summary>
	protected readonly Microsoft.VisualStudio.Shell.Package package;

	/// <summary>
	/// Drag data accepted in DragEnter and re-evaluated by DragOver; cleared on DragLeave and Drop.
	/// </summary>
	DraggedItems m_CurrentDrag;
	/// <summary>
	/// Created lazily by ClipboardHelper, which also stores the advise cookie that Dispose uses to
	/// unadvise.
	/// </summary>
	IVsUIHierWinClipboardHelper m_ClipboardHelper;
	uint m_NotifyClipboardChangedCookie;

	/// <summary>
	/// Supplies root-level properties not handled here; a null result lets GetProperty fall through
	/// to its generic item switch.
	/// </summary>
	protected abstract object GetPropertyValue(__VSHPROPID propId);

	public abstract IRemoteFileAccessManager HierarchyRoot { get; }

	public abstract int ParseCanonicalName(string pszName, out uint pitemid);

	public abstract ItemKey ItemFactory { get; }

	public ProjectItem2 RootItem
	{
		get { return m_RootNode.Item; }
	}

	/// <summary>
	/// Live nodes by item ID; the root sits under RootItemId and every other node gets its ID from
	/// m_LastItemID.
	/// </summary>
	private readonly Dictionary<uint, HierarchyNode> m_IDToNode = new Dictionary<uint, HierarchyNode>();

	/// <summary>
	/// Nodes by normalized path key, compared without case; a set is kept because several nodes can
	/// share one path.
	/// </summary>
	private readonly Dictionary<string, HashSet<HierarchyNode>> m_PathToNode =
	new Dictionary<string, HashSet<HierarchyNode>>(StringComparer.InvariantCultureIgnoreCase);

	// Keeps track of all hierarchy event listeners
	private readonly CallbackRegistry<IVsHierarchyEvents> m_EventManager = new CallbackRegistry<IVsHierarchyEvents>();
	/// <summary>
	/// Shared counter for node IDs and locator IDs, so the two kinds never collide; IDs are never
	/// handed out twice.
	/// </summary>
	private uint m_LastItemID = 1;
	/// <summary>
	/// Command group GUID to a map from command ID to either an enum value or an ItemCookie
	/// standing for a dynamic range.
	/// </summary>
	private Dictionary<Guid, Dictionary<uint, object>> m_CommandMaps = new Dictionary<Guid, Dictionary<uint, object>>();
	/// <summary>
	/// IDs handed out by GetOrAddItemId for documents not present in the tree, with m_PathToItemID
	/// as the reverse lookup by display name.
	/// </summary>
	private readonly Dictionary<uint, DocumentLocator> m_ItemIDToObject = new Dictionary<uint, DocumentLocator>();
	private readonly Dictionary<string, uint> m_PathToItemID = new Dictionary<string, uint>();
	/// <summary>
	/// Parent of each forgotten node, kept so the shell can still ask a deleted item for its parent
	/// after the node is gone.
	/// </summary>
	private readonly Dictionary<uint, ParentItemRef> m_RemovedItemParents = new Dictionary<uint, ParentItemRef>();
	/// <summary>
	/// IDs shown with the cut highlight by HandleCutOrCopy; ExpandClipboardDestinationItems removes
	/// that highlight.
	/// </summary>
	private readonly HashSet<uint> pendingCuttingCopingItems = new HashSet<uint>();

	/// <summary>
	/// SetSite runs first because RunningDocumentTracker is built from serviceProvider. The root is
	/// then tracked, which numbers all descendants from 1, before the command maps are filled.
	/// </summary>
	public HierarchyBase(ProjectItem2 rootItem, ImageList imageList, Guid typeGuid, Type[] commandTypes, Microsoft.VisualStudio.Shell.Package package)
	{
		this.package = package;
		SetSite((IServiceProvider)((System.IServiceProvider)package).GetService(typeof(IServiceProvider)));
		documentManager = new RunningDocumentTracker(serviceProvider, this);
		m_ImageList = imageList;
		this.typeGuid = typeGuid;
		m_CommandTypes = commandTypes;
		m_RootNode = new HierarchyNode(this, rootItem, RootItemId, null);
		TrackNodeRecursively(m_RootNode);

		m_CommandMaps = new Dictionary<Guid, Dictionary<uint, object>>();
		// Each enum type's GUID becomes a command group, and every enum value is keyed by its
		// numeric value, so a lookup by raw command ID returns the enum value itself.
		foreach (Type type in new Type[] { typeof(ClipboardCommand), typeof(IncludeExcludeCommand), typeof(UIHierarchyWindowCommand) }.Concat(m_CommandTypes.EnsureNotNull()))
		{
			var map = m_CommandMaps[type.GUID] = new Dictionary<uint, object>();
			foreach (object value in Enum.GetValues(type))
				map[Convert.ToUInt32(value)] = value;
		}

		// Overlays the dynamic item range onto the maps; it runs last so its cookies replace any
		// plain enum entries with the same IDs.
		RegisterCommandRange(CommandGroupId.DynamicItemCommands);
	}

	/// <summary>
	/// The value is stored on the node and read back as VSHPROPID_ItemDocCookie; unknown IDs are
	/// ignored.
	/// </summary>
	public void SetItemAttribute(uint itemId, int value)
	{
		HierarchyNode node = GetItemRecord(itemId, false);
		if (node != null)
			node.flags = value;
	}

	/// <summary>
	/// Repeated calls with the same DisplayName return the first ID; the match is exact and
	/// case-sensitive, unlike m_PathToNode. Example: with m_LastItemID at 40, a new path gets 40
	/// and the counter moves to 41.
	/// </summary>
	public uint GetOrAddItemId(DocumentLocator location)
	{
		if (m_PathToItemID.TryGetValue(location.DisplayName, out var existingId))
			return existingId;

		var rv = m_LastItemID++;
		m_ItemIDToObject[rv] = location;
		m_PathToItemID[location.DisplayName] = rv;
		return rv;
	}

	/// <summary>
	/// Returns the default DocumentLocator for IDs not issued by GetOrAddItemId.
	/// </summary>
	protected DocumentLocator GetItemName(uint itemid)
	{
		return m_ItemIDToObject.GetOrDefault(itemid);
	}

	/// <summary>
	/// Called when the outermost UpdateScope ends. Documents whose ID still names a live node are
	/// left alone; others are re-matched by path key to the first node with that path, or set to
	/// NilItemId when none exists. A failure on one document is logged and the loop goes on.
	/// </summary>
	private void UpdateAllOpenDocumentIDs()
	{
		foreach (var doc in documentManager.OpenDocuments)
		{
			if (m_IDToNode.ContainsKey(doc.ItemId))
				continue;
			try
			{
				string path = ServiceLocator.GetPathKey(doc.FilePath, false);

				if (m_PathToNode.TryGetValue(path, out var hs) && hs.Count > 0)
					documentManager.UpdateItemId(doc, hs.First().id);
				else
					documentManager.UpdateItemId(doc, NilItemId);
			}
			catch (Exception ex)
			{
				Diagnostics2.DocumentTableLog.h(ex, "Failed to update ItemID for an open document");
			}
		}
	}

	/// <summary>
	/// Maps count consecutive command IDs, starting at firstCommand's value, to one shared
	/// ItemCookie; CommandTarget subtracts baseId to get an index into the dynamic item list.
	/// Example: base 0x100 and count 3 fill 0x100 to 0x102, and 0x102 becomes index 2. A null count
	/// from EnumHelpers.b registers nothing.
	/// </summary>
	private void RegisterCommandRange<TCommand>(TCommand firstCommand)
	{
		uint count = (uint)EnumHelpers.b<TCommand>(firstCommand).GetValueOrDefault();
		uint baseId = Convert.ToUInt32(firstCommand);
		var cookie = new ItemCookie { baseId = baseId, target = firstCommand };
		var map = m_CommandMaps.GetOrInsertNew(typeof(TCommand).GUID);
		for (uint i = 0; i < count; i++)
			map[baseId + i] = cookie;
	}

	/// <summary>
	/// Registers the node and its whole subtree: ID map, path map, the e_2 call, a
	/// CollectionChanged subscription on k_2 and a property-changed handler. Child IDs come from
	/// m_LastItemID in depth-first order. The UpdateScope makes the open-document re-match run
	/// once, after the outermost call returns.
	/// </summary>
	private void TrackNodeRecursively(HierarchyNode node)
	{
		using (new UpdateScope(this))
		{
			if (node == null)
				return;

			m_IDToNode[node.id] = node;
			string path = node.Item.g_2().DisplayName;
			if (!string.IsNullOrEmpty(path))
				m_PathToNode.GetOrInsertNew(ServiceLocator.GetPathKey(path, false)).Add(node);

			// e_2 receives the node; elsewhere the result of n_2 is cast back to HierarchyNode to
			// find an item's node.
			node.Item.e_2(node);

			if (node.Item.k_2() != null)
			{
				// ForgetNode removes this same handler, so every tracked node has to be forgotten
				// to stop receiving child changes.
				node.Item.k_2().CollectionChanged += node.OnChildrenChanged;
				foreach (ProjectItem2 child in node.Item.k_2())
					TrackNodeRecursively(new HierarchyNode(this, child, m_LastItemID++, node));
			}

			IObservableTreeItem observable = node.Item as IObservableTreeItem;
			if (observable != null)
			{
				observable.AddPropertyChangedHandler(new ItemPropertyChangedHandler(OnItemPropertyChanged));
				// Only a bold item needs the UI call at tracking time.
				if (observable.IsBold())
					SetItemBold(node.id, observable.IsBold());
			}
		}
	}

	/// <summary>
	/// Maps item property names to hierarchy properties: IsBold goes to the UI window directly,
	/// IconIndex and ShortName are raised to event sinks, and any other name is ignored through the
	/// -1 sentinel.
	/// </summary>
	private void OnItemPropertyChanged(IObservableTreeItem sender, string propertyName)
	{
		HierarchyNode entry = ((ProjectItem2)sender).n_2() as HierarchyNode;
		if (entry != null)
		{
			if (propertyName == "IsBold")
			{
				SetItemBold(entry.id, sender.IsBold());
			}
			else
			{
				__VSHPROPID mask = (__VSHPROPID)(-1);
				if (propertyName == "IconIndex")
					mask = __VSHPROPID.VSHPROPID_IconIndex;
				else if (propertyName == "ShortName")
					mask = __VSHPROPID.VSHPROPID_Caption;
				if ((int)mask != -1)
				{
					foreach (IVsHierarchyEvents sink in m_EventManager.Snapshot)
						sink.OnPropertyChanged(entry.id, (int)mask, 0);
				}
			}
		}
	}

	/// <summary>
	/// Mirror of TrackNodeRecursively: removes the node and its subtree from both maps, remembers
	/// each parent in m_RemovedItemParents and unhooks child-collection events. It makes no call
	/// that detaches the node from its item, and AnnounceRemovedItemEvents later reads the node
	/// back through n_2.
	/// </summary>
	private void ForgetNode(HierarchyNode node)
	{
		using (new UpdateScope(this))
		{
			if (node == null)
				return;

			m_IDToNode.Remove(node.id);
			m_RemovedItemParents[node.id] = new ParentItemRef(node);
			string path = node.Item.g_2().DisplayName;
			if (!String.IsNullOrEmpty(path))
			{
				path = ServiceLocator.GetPathKey(path, false);
				var entry = m_PathToNode.GetOrDefault(path);
				entry?.Remove(node);
				// Empty sets are dropped so path lookups never find a key with no nodes.
				if (entry?.Count == 0)
					m_PathToNode.Remove(path);
			}

			if (node.Item.k_2() != null)
			{
				node.Item.k_2().CollectionChanged -= node.OnChildrenChanged;
				foreach (ProjectItem2 child in node.Item.k_2())
					ForgetNode((HierarchyNode)child.n_2());
			}
		}
	}

	/// <summary>
	/// Reuses the root node so its ID stays RootItemId; descendants are forgotten and re-added with
	/// fresh IDs, and sinks are told to re-read the whole tree.
	/// </summary>
	protected void RebuildRoot(ProjectItem2 rootNode)
	{
		ForgetNode(m_RootNode);
		m_RootNode.SetItem(rootNode);
		TrackNodeRecursively(m_RootNode);

		foreach (IVsHierarchyEvents sink in m_EventManager.Snapshot)
			sink.OnInvalidateItems(RootItemId);
	}

	/// <summary>
	/// Builds the root's config-pages provider on first access; null when the root item offers no
	/// page source.
	/// </summary>
	protected ProjectConfigPagesProvider RootItemObject
	{
		get
		{
			EnsureItemObject(m_RootNode);
			return m_RootNode.itemObject;
		}
	}

	/// <summary>
	/// Handler for a node's k_2 CollectionChanged: removed items are forgotten, added items are
	/// tracked with new IDs, then the change is announced. A replace or move event runs both
	/// branches, so a moved item comes back under a new ID.
	/// </summary>
	private void OnNodeChildrenChanged(HierarchyNode parent, NotifyCollectionChangedEventArgs e)
	{
		if (e.OldItems != null)
		{
			foreach (ProjectItem2 child in e.OldItems.OfType<ProjectItem2>())
			{
				HierarchyNode node = child.n_2() as HierarchyNode;
				if (node != null)
				{
					m_IDToNode.Remove(node.id);
					ForgetNode(node);
				}
			}
		}
		if (e.NewItems != null)
		{
			foreach (ProjectItem2 child in e.NewItems.OfType<ProjectItem2>())
				TrackNodeRecursively(new HierarchyNode(this, child, m_LastItemID++, parent));
		}
		AnnounceChildrenChanges(parent, e);
	}

	/// <summary>
	/// Raises OnItemDeleted per item and returns false at the first item without a node so the
	/// caller falls back to a full refresh; deletions already raised for earlier items stay sent.
	/// </summary>
	private bool AnnounceRemovedItemEvents(ProjectItem2[] items)
	{
		foreach (ProjectItem2 entry in items)
		{
			var node = entry.n_2() as HierarchyNode;
			if (node == null)
				return false;

			foreach (IVsHierarchyEvents sink in m_EventManager.Snapshot)
				sink.OnItemDeleted(node.id);
		}
		return true;
	}

	/// <summary>
	/// Raises OnItemAdded for each new child only while the collection confirms it: the child must
	/// sit at the expected index and its previous sibling must have a node. Example: items added at
	/// offset 2 name the child at index 1 as the one before; at offset 0 it is NilItemId. Any
	/// mismatch returns false.
	/// </summary>
	private bool AnnounceAddedItemEvents(HierarchyNode parent, int offset, ProjectItem2[] items)
	{
		var curOffset = offset;
		if (parent.Item.k_2() == null)
			return false;

		foreach (ProjectItem2 child in items)
		{
			if (curOffset >= parent.Item.k_2().Count)
				return false;

			HierarchyNode childNode = child.n_2() as HierarchyNode;
			if (childNode == null || childNode != parent.Item.k_2()[curOffset].n_2())
				return false;

			uint idBefore;
			if (curOffset == 0)
				idBefore = NilItemId;
			else if (parent.Item.k_2()[curOffset - 1].n_2() is HierarchyNode sib)
				idBefore = sib.id;
			else
				return false;

			foreach (IVsHierarchyEvents sink in m_EventManager.Snapshot)
				sink.OnItemAdded(parent.id, idBefore, childNode.id);
		}
		return true;
	}

	/// <summary>
	/// Prefers per-item events and falls back to OnInvalidateItems on the parent when a change
	/// cannot be described item by item. A pure removal returns after its deletions; an addition
	/// needs a known NewStartingIndex (not -1) and every item to be a ProjectItem2.
	/// </summary>
	private void AnnounceChildrenChanges(HierarchyNode parent, NotifyCollectionChangedEventArgs e)
	{
		if (e.OldItems != null)
		{
			var removedItems = e.OldItems.OfType<ProjectItem2>().ToArray();
			if (removedItems.Length == e.OldItems.Count)
			{
				if (AnnounceRemovedItemEvents(removedItems) && e.NewItems == null)
					return;
			}
		}

		if (e.NewItems != null && e.NewStartingIndex != -1)
		{
			var addedItems = e.NewItems.OfType<ProjectItem2>().ToArray();
			if (addedItems.Length == e.NewItems.Count)
			{
				if (AnnounceAddedItemEvents(parent, e.NewStartingIndex, addedItems))
					return;
			}
		}

		foreach (IVsHierarchyEvents sink in m_EventManager.Snapshot)
			sink.OnInvalidateItems(parent.id);
	}

	/// <summary>
	/// Throws ArgumentException for unknown IDs unless ensureValid is false, in which case null is
	/// returned. Removed and locator-only IDs are never found here.
	/// </summary>
	private HierarchyNode GetItemRecord(uint itemId, bool ensureValid = true)
	{
		m_IDToNode.TryGetValue(itemId, out var entry);
		if (entry == null && ensureValid)
			throw new ArgumentException("Unknown hierarchy item ID: " + itemId);
		return entry;
	}

	protected ProjectItem2 GetItem(uint itemId, bool ensureValid = true)
	{
		HierarchyNode entry = GetItemRecord(itemId, ensureValid);
		return entry?.Item;
	}

	// SetSite and GetSite are there to get a ServiceProvider.
	public virtual int SetSite(IServiceProvider psp)
	{
		// Replaces both providers, so later GetService4 calls go through the new site.
		serviceProvider = psp;
		siteServiceProvider = new Microsoft.VisualStudio.Shell.ServiceProvider(serviceProvider);
		return SuccessCode;
	}

	public int GetSite(out IServiceProvider ppSP)
	{
		ppSP = serviceProvider;
		return SuccessCode;
	}

	/// <summary>
	/// Always allows closing.
	/// </summary>
	public int QueryClose(out int pfCanClose)
	{
		pfCanClose = 1;
		return SuccessCode;
	}
	/// <summary>
	/// Disposing the document tracker is the only teardown done here; clipboard advice is released
	/// by Dispose.
	/// </summary>
	public virtual int Close()
	{
		documentManager.Dispose();
		return SuccessCode;
	}

	/// <summary>
	/// Handles a fixed set of GUID properties; anything else throws and is turned into that
	/// exception's HResult by the catch, as is a throw from GetItem for an unknown item ID.
	/// </summary>
	public virtual int GetGuidProperty(uint itemid, int propid, out Guid rguid)
	{
		try
		{
			__VSHPROPID prop = (__VSHPROPID)propid;
			if (prop == __VSHPROPID.VSHPROPID_PreferredLanguageSID)
			{
				rguid = default(Guid);
				return NotImplementedCode;
			}

			if (prop == __VSHPROPID.VSHPROPID_CmdUIGuid)
			{
				rguid = typeGuid;
				return SuccessCode;
			}

			if (prop == __VSHPROPID.VSHPROPID_TypeGuid)
			{
				if (itemid == RootItemId)
					rguid = typeGuid;
				else
					rguid = GetGuidForItemType(GetItem(itemid, true).o_2());

				return SuccessCode;
			}
			// The same integer is re-read as a __VSHPROPID2 value, since callers pass either enum
			// through this one parameter.
			__VSHPROPID2 prop2 = (__VSHPROPID2)propid;
			if (prop2 == __VSHPROPID2.VSHPROPID_ProjectDesignerEditor)
			{
				if (SupportedType != null)
				{
					rguid = SupportedType.GUID;
					return SuccessCode;
				}
			}
			else if (prop2 == __VSHPROPID2.VSHPROPID_AddItemTemplatesGuid)
			{
				// Fills in the package GUID but still reports NotImplementedCode.
				rguid = typeof(VisualKernelPackage).GUID;
				return NotImplementedCode;
			}

			throw new UnsupportedOperationException();
		}
		catch (Exception ex)
		{
			rguid = default(Guid);
			return ex.HResult;
		}
	}

	/// <summary>
	/// Translates item kinds to shell item-type GUIDs; linked files use SpecialFolderGuid and any
	/// other kind throws InvalidOperationException.
	/// </summary>
	internal static Guid GetGuidForItemType(HierarchyItemType type)
	{
		switch (type)
		{
			case HierarchyItemType.File:
			case HierarchyItemType.NonproductFile:
				return Microsoft.VisualStudio.VSConstants.GUID_ItemType_PhysicalFile;

			case HierarchyItemType.RealFolder:
				return Microsoft.VisualStudio.VSConstants.GUID_ItemType_PhysicalFolder;

			case HierarchyItemType.VirtualFolder:
				return Microsoft.VisualStudio.VSConstants.GUID_ItemType_VirtualFolder;

			case HierarchyItemType.Subproject:
				return Microsoft.VisualStudio.VSConstants.GUID_ItemType_SubProject;

			case HierarchyItemType.LinkedFile:
				return SpecialFolderGuid;

			default:
				throw new InvalidOperationException("Unsupported item type: " + type);
		}
	}

	/// <summary>
	/// Accepts the project ID GUID without storing it; any other property throws
	/// UnsupportedOperationException out to the caller.
	/// </summary>
	public int SetGuidProperty(uint itemid, int propid, ref Guid rguid)
	{
		__VSHPROPID prop = (__VSHPROPID)propid;
		if (prop == __VSHPROPID.VSHPROPID_ProjectIDGuid)
		{
			return SuccessCode;
		}
		throw new UnsupportedOperationException();
	}
	protected virtual VsStateIcon GetStateIcon(ProjectItem2 item) => VsStateIcon.STATEICON_NOSTATEICON;
	protected virtual Type SupportedType => null;
	/// <summary>
	/// Gets the hierarchy properties.
	/// </summary>
	/// <param name="itemId">Identifier of the item for which to retrieve properties.</param>
	/// <param name="pvarPropid">One of the __VSHPROPID or __VSHPROPID2 values that specifies the property to retrieve.</param>
	/// <param name="pvar">Property value.</param>
	/// <returns>VSConstant.S_OK if success.</returns>
	public int GetProperty(uint itemId, int pvarPropid, out object pvar)
	{
		// Resolution order: live nodes, then locator-only IDs, then removed IDs, else
		// DISP_E_MEMBERNOTFOUND. Any exception thrown below is turned into FailCode.
		try
		{
			HierarchyNode entry = GetItemRecord(itemId, false);
			if (entry == null)
			{
				if (m_ItemIDToObject.TryGetValue(itemId, out var location))
				{
					pvar = GetLocatorProperty(itemId, location, (__VSHPROPID)pvarPropid);
					return pvar != null ? SuccessCode : VSConstants.DISP_E_MEMBERNOTFOUND;
				}

				if (m_RemovedItemParents.TryGetValue(itemId, out var parentRef))
				{
					pvar = GetRemovedItemProperty(itemId, parentRef, (__VSHPROPID)pvarPropid);
					return pvar != null ? SuccessCode : VSConstants.DISP_E_MEMBERNOTFOUND;
				}

				pvar = null;
				return VSConstants.DISP_E_MEMBERNOTFOUND;
			}

			ProjectItem2 node = entry.Item;
			__VSHPROPID prop = (__VSHPROPID)pvarPropid;

			// For the root, parent-hierarchy values come from SetProperty and other properties are
			// first offered to GetPropertyValue; a null there drops through to the item switch
			// below.
			if (itemId == RootItemId)
			{
				if (prop == __VSHPROPID.VSHPROPID_ParentHierarchy)
				{
					pvar = siteHierarchy;
					return SuccessCode;
				}
				else if (prop == __VSHPROPID.VSHPROPID_ParentHierarchyItemid)
				{
					pvar = SiteHierarchyitemid;
					return SuccessCode;
				}
				else
				{
					pvar = GetPropertyValue((__VSHPROPID)pvarPropid);
					if (null != pvar)
					{
						return SuccessCode;
					}
				}
			}

			switch (prop)
			{
				//This is the localized name that we will display in the UI and where possible in the editing experience.
				case __VSHPROPID.VSHPROPID_Caption:
				case __VSHPROPID.VSHPROPID_SaveName:
				case __VSHPROPID.VSHPROPID_Name:
					pvar = node.b_2();
					return SuccessCode;
				// Item IDs are boxed as int through ItemIdToVariant, so NilItemId reads as -1.
				case __VSHPROPID.VSHPROPID_FirstChild:
					if ((node.k_2()?.Count ?? 0) == 0)
						pvar = ItemIdToVariant(NilItemId);
					else
						pvar = ItemIdToVariant((node.k_2()[0].n_2() as HierarchyNode).id);
					return SuccessCode;
				// Finds the node's index in its parent's child list; the last child, or one not
				// found, reports NilItemId. Example: as index 1 of 3 children, the sibling is the
				// child at index 2.
				case __VSHPROPID.VSHPROPID_NextSibling:
					if (entry.parent?.Item?.k_2() == null)
						pvar = ItemIdToVariant(NilItemId);
					else
					{
						int sibIndex = entry.parent.Item.k_2().IndexOf(node);
						if (sibIndex == -1 || sibIndex >= entry.parent.Item.k_2().Count - 1)
							pvar = ItemIdToVariant(NilItemId);
						else
							pvar = ItemIdToVariant((entry.parent.Item.k_2()[sibIndex + 1].n_2() as HierarchyNode).id);
					}
					return SuccessCode;
				// The root has no parent node, so it reports 0.
				case __VSHPROPID.VSHPROPID_Parent:
					pvar = ItemIdToVariant(entry.parent?.id ?? 0);
					return SuccessCode;
				case __VSHPROPID.VSHPROPID_Expandable:
					pvar = node.k_2() != null;
					return SuccessCode;
				case __VSHPROPID.VSHPROPID_IconImgList:
					pvar = m_ImageList.Handle;
					return SuccessCode;
				case __VSHPROPID.VSHPROPID_IconIndex:
					pvar = node.b_8().b;
					return SuccessCode;
				case __VSHPROPID.VSHPROPID_OpenFolderIconIndex:
					var icon = node.b_8();
					pvar = icon.a();
					return SuccessCode;
				// The browse object is built lazily; a failure is reported and the property
				// returns FailCode instead of throwing.
				case __VSHPROPID.VSHPROPID_BrowseObject:
					try
					{
						EnsureItemObject(entry);
						pvar = entry.itemObject;
					}
					catch (Exception ex)
					{
						ErrorReporter2.y(ex);
						pvar = null;
					}
					return pvar != null ? SuccessCode : FailCode;
				case __VSHPROPID.VSHPROPID_Root:
					pvar = this;
					return SuccessCode;
				case __VSHPROPID.VSHPROPID_ExpandByDefault:
					pvar = (node as IObservableTreeItem)?.IsExpandedByDefault() ?? false;
					return SuccessCode;
				case __VSHPROPID.VSHPROPID_ReloadableProjectFile:
					pvar = false;
					return SuccessCode;
				case __VSHPROPID.VSHPROPID_StateIconIndex:
					pvar = GetStateIcon(node);
					return SuccessCode;
				// A zero flags value means no cookie was set; break leads on to
				// DISP_E_MEMBERNOTFOUND.
				case __VSHPROPID.VSHPROPID_ItemDocCookie:
					if (entry.flags == 0)
						break;
					pvar = (IntPtr)entry.flags;
					return SuccessCode;
				// Offered only when the item allows editing; the label falls back to b_2 when
				// GetEditLabel gives null.
				case __VSHPROPID.VSHPROPID_EditLabel:
					var editable = entry.Item as IEditableTreeItem;
					if (editable == null || !editable.CanEditLabel())
						break;
					pvar = editable.GetEditLabel() ?? entry.Item.b_2();
					return SuccessCode;
				case __VSHPROPID.VSHPROPID_IsNonSearchable:
					pvar = entry.Item.o_2() != HierarchyItemType.File;
					return SuccessCode;
			}

			// Properties not matched above are retried as __VSHPROPID2 values.
			var prop2 = (__VSHPROPID2)pvarPropid;
			switch (prop2)
			{
				case __VSHPROPID2.VSHPROPID_SupportsProjectDesigner:
					pvar = SupportedType != null;
					return SuccessCode;

				case __VSHPROPID2.VSHPROPID_CfgPropertyPagesCLSIDList:
					pvar = "";
					return SuccessCode;
			}

			pvar = null;
			return VSConstants.DISP_E_MEMBERNOTFOUND;
		}
		catch
		{
			pvar = null;
			return FailCode;
		}
	}

	/// <summary>
	/// Boxes the ID as a signed int: RootItemId becomes -2 and NilItemId -1.
	/// </summary>
	private static object ItemIdToVariant(uint itemId)
	{
		return (int)itemId;
	}

	/// <summary>
	/// Deleted items answer only VSHPROPID_Parent, from the parent ID saved by ForgetNode; null
	/// makes GetProperty return DISP_E_MEMBERNOTFOUND.
	/// </summary>
	private object GetRemovedItemProperty(uint itemid, ParentItemRef parentRef, __VSHPROPID propid)
	{
		if (propid == __VSHPROPID.VSHPROPID_Parent)
		{
			return ItemIdToVariant(parentRef.parentItemId);
		}
		return null;
	}

	/// <summary>
	/// Locator-only items expose a name built from DisplayName with backslashes turned to forward
	/// slashes; the caption uses m_ItemName instead once SetProperty has set it.
	/// </summary>
	private object GetLocatorProperty(uint itemid, DocumentLocator location, __VSHPROPID propid)
	{
		switch (propid)
		{
			case __VSHPROPID.VSHPROPID_Name:
			case __VSHPROPID.VSHPROPID_SaveName:
				return FileEditorResolver.GetDisplayName(location.DisplayName?.Replace('\\', '/'));
			case __VSHPROPID.VSHPROPID_Caption:
				if (m_ItemName == null)
					return FileEditorResolver.GetDisplayName(location.DisplayName?.Replace('\\', '/'));
				return m_ItemName;
		}
		return null;
	}

	/// <summary>
	/// objectCreated is set before the source is read, so an item without a page source is not
	/// asked again until SetItem or a rename clears the flag.
	/// </summary>
	private void EnsureItemObject(HierarchyNode node)
	{
		if (!node.objectCreated)
		{
			node.objectCreated = true;
			ProjectPageSource source = node.Item.b_4();
			if (source != null)
				node.itemObject = new ProjectConfigPagesProvider(new ItemKey { Host = this, Id = node.id }, source);
		}
	}

	/// <summary>
	/// Asks the site provider for TService and casts the result to TInterface; a result of another
	/// type throws InvalidCastException.
	/// </summary>
	public TInterface GetService4<TService, TInterface>()
	{
		return (TInterface)siteServiceProvider.GetService(typeof(TService));
	}

	/// <summary>
	/// Picks the menu: the project menu whenever the root is selected, otherwise the items' own
	/// GetContextMenu tags, with null counting as 0. One shared 0 tag gives the folder menu if any
	/// folder is selected, else the item menu; one shared non-zero tag is the menu ID, grouped by
	/// its enum's GUID or the first command type's; differing tags give the multi-item menu.
	/// </summary>
	private int ShowContextMenuForSelection(List<HierarchyNode> nodes, IntPtr pvaIn)
	{
		Guid menuGroup = VsMenus.guidSHLMainMenu;
		int menuId = 0;
		if ((nodes?.Count ?? 0) < 1)
			return (int)OleConstants.OLECMDERR_E_NOTSUPPORTED;

		if (nodes.Contains(m_RootNode))
			menuId = ProjectNodeMenuId;
		else
		{
			object[] tags = nodes.Select(n => (object)n.Item.f_2()?.GetContextMenu() ?? 0).Distinct().ToArray();
			if (tags.Length == 1)
			{
				if (tags[0] == null || (tags[0] is int && (int)tags[0] == 0))
				{
					if (nodes.FirstOrDefault(n => n.Item.o_2() == HierarchyItemType.VirtualFolder || n.Item.o_2() == HierarchyItemType.RealFolder) != null)
						menuId = FolderNodeMenuId;
					else
						menuId = ProjectItemMenuId;
				}
				else
				{
					menuId = Convert.ToInt32(tags[0]);
					if (tags[0] is Enum)
						menuGroup = tags[0].GetType().GUID;
					else
						menuGroup = m_CommandTypes.FirstOrDefault()?.GUID ?? default(Guid);
				}
			}
			else
				menuId = MultiItemMenuId;
		}

		// The click point arrives packed into one 32-bit value, x in the low word and y in the
		// high word. Example: 0x00C80064 gives x 100 and y 200.
		object position = Marshal.GetObjectForNativeVariant(pvaIn);
		uint packedPosition = (uint)position;
		short x = (short)(packedPosition & 0xFFFF);
		short y = (short)((packedPosition & 0xFFFF0000) / 0x10000);
		POINTS points = default(POINTS);
		points.x = x;
		points.y = y;
		// The CommandTarget keeps this selection, so commands run from the menu act on these nodes
		// rather than on whatever is selected when they execute.
		return ShowContextMenu(menuId, menuGroup, points, new CommandTarget(nodes, this));
	}

	/// <summary>
	/// Returns FailCode when the UI shell service is unavailable, otherwise the shell's own result.
	/// </summary>
	protected int ShowContextMenu(int menuId, Guid menuGroup, POINTS position, IOleCommandTarget commandTarget)
	{
		IVsUIShell shell = siteServiceProvider.GetService(typeof(SVsUIShell)) as IVsUIShell;
		if (shell == null)
			return FailCode;

		POINTS[] points = new POINTS[1];
		points[0].x = position.x;
		points[0].y = position.y;
		return shell.ShowContextMenu(0, ref menuGroup, menuId, points, commandTarget);
	}

	/// <summary>
	/// Sets the value of a hierarchy property.
	/// </summary>
	/// <param name="itemid">Item identifier of the property.</param>
	/// <param name="propid">Identifier of the property.</param>
	/// <param name="value">New value of the property.</param>
	/// <returns>S_OK if the method succeeds.</returns>
	public int SetProperty(uint itemid, int propid, object value)
	{
		// Root parent-hierarchy values are stored for GetProperty and OpenItemEditor. Unhandled
		// properties throw UnsupportedOperationException out to the caller rather than returning
		// an error code.
		__VSHPROPID prop = (__VSHPROPID)propid;

		if (itemid == RootItemId)
		{
			if (prop == __VSHPROPID.VSHPROPID_ParentHierarchyItemid)
			{
				SiteHierarchyitemid = Convert.ToInt32(value);
				return SuccessCode;
			}
			else if (prop == __VSHPROPID.VSHPROPID_ParentHierarchy)
			{
				siteHierarchy = (IVsHierarchy)value;
				return SuccessCode;
			}
		}

		switch (prop)
		{
			// Renames through the item and, when it had a display name before, tells the document
			// tracker the old and new names with the node ID. Resetting objectCreated makes the
			// next BrowseObject request build a fresh provider, and sinks are told to re-query it.
			// An item that refuses editing still gets SuccessCode.
			case __VSHPROPID.VSHPROPID_EditLabel:
				{
					HierarchyNode entry = GetItemRecord(itemid, true);
					IEditableTreeItem editlabel = entry.Item as IEditableTreeItem;
					if (editlabel == null)
						break;

					if (editlabel.CanEditLabel())
					{
						string oldCanonicalName = entry.Item.g_2().DisplayName;
						editlabel.Rename(value.ToString());
						if (oldCanonicalName != null)
						{
							string newCanonicalName = entry.Item.g_2().DisplayName;
							documentManager.OnFileRenamed(oldCanonicalName, newCanonicalName, entry.id);
						}

						entry.objectCreated = false;
						foreach (IVsHierarchyEvents sink in m_EventManager.Snapshot)
							sink.OnPropertyChanged(entry.id, (int)__VSHPROPID.VSHPROPID_BrowseObject, 0);
					}
					return SuccessCode;
				}

			// Stores one caption for the whole hierarchy, whatever itemid is passed; only
			// GetLocatorProperty reads it.
			case __VSHPROPID.VSHPROPID_Caption:
				m_ItemName = value as string;
				return SuccessCode;
		}

		throw new UnsupportedOperationException();
	}

	/// <summary>
	/// Raises a StateIconIndex change so sinks re-query GetStateIcon for the item.
	/// </summary>
	protected void NotifyIconChanged(uint itemId, VsStateIcon stateIcon, uint fOk)
	{
		foreach (IVsHierarchyEvents sink in m_EventManager.Snapshot)
			sink.OnPropertyChanged(itemId, (int)__VSHPROPID.VSHPROPID_StateIconIndex, 0);
	}
	/// <summary>
	/// Gets the nested hierarchy object at location specified by itemid.
	/// </summary>
	/// <param name="itemid">Identifier of the item.</param>
	/// <param name="iidHierarchyNested">Contains the nested hierarchy interface identifier.</param>
	/// <param name="ppHierarchyNested">New nested hierarchy object.</param>
	/// <param name="pitemidNested">New nested hierarchy's item identifier of the node.</param>
	/// <returns>If the method succeeds, it returns S_OK. If it fails, it returns an error code. </returns>
	public int GetNestedHierarchy(uint itemid, ref Guid iidHierarchyNested, out IntPtr ppHierarchyNested, out uint pitemidNested)
	{
		//Set pointers to NULL
		ppHierarchyNested = IntPtr.Zero;
		pitemidNested = 0;
		// Nested hierarchies are never exposed; the call always fails with null outputs.
		return FailCode;
	}

	/// <summary>
	/// Get the canonical name of the item
	/// </summary>
	/// <param name="itemid">Item identifier for which to obtain the name</param>
	/// <param name="pbstrName">Name of the item</param>
	/// <returns>If the method succeeds, it returns S_OK. If it fails, it returns an error code. </returns>
	public int GetCanonicalName(uint itemid, out string pbstrName)
	{
		// Live nodes report their locator's DisplayName only when IsValid holds; other IDs fall
		// back to the locator from GetOrAddItemId and fail when its DisplayName is null.
		ProjectItem2 node = GetItem(itemid, false);
		if (node == null)
		{
			pbstrName = GetItemName(itemid).DisplayName;
			return (pbstrName != null) ? SuccessCode : FailCode;
		}

		DocumentLocator cpath = node.g_2();
		if (cpath.IsValid())
		{
			pbstrName = cpath.DisplayName;
			return SuccessCode;
		}
		else
		{
			pbstrName = null;
			return FailCode;
		}
	}

	/// <summary>
	/// Uses the first node registered for the path; nothing happens when the path is unknown or the
	/// hierarchy window cannot be found. With select set, Rename is posted rather than executed, so
	/// it runs after the expand and selection.
	/// </summary>
	protected void ExpandAndStartRename(DocumentLocator path, bool select)
	{
		if (m_PathToNode.TryGetValue(ServiceLocator.GetPathKey(path.DisplayName, false), out var nodes) && nodes.Count > 0)
		{
			IVsUIHierarchyWindow uiHierarchyWindow = VsShellUtilities.GetUIHierarchyWindow(package,
			new Guid("3AE79031-E1BC-11D0-8F78-00A0C9110057"));
			if (uiHierarchyWindow != null)
			{
				ErrorHandler.ThrowOnFailure(uiHierarchyWindow.ExpandItem(this, nodes.First().id, EXPANDFLAGS.EXPF_SelectItem));
				IVsUIShell shell = GetService4<SVsUIShell, IVsUIShell>();
				if (select)
				{
					object arg = null;
					Guid cmd = typeof(VSConstants.VSStd97CmdID).GUID;
					ErrorHandler.ThrowOnFailure(shell.PostExecCommand(ref cmd, (uint)VSConstants.VSStd97CmdID.Rename, 0, ref arg));
				}
			}
		}
	}
	protected static void NormalizeUncPath(ref string projRef)
	{
		if (projRef == null)
			return;
		if (projRef.StartsWith("\\\\vkrnl-") && projRef.Contains(":\\"))
		{
			projRef = projRef.Substring(2).Replace('\\', '/');
			int colonIndex = projRef.IndexOf(':');
			if (colonIndex < projRef.Length - 2 && projRef[colonIndex + 2] != '/')
				projRef = projRef.Insert(colonIndex + 1, "/");
		}
	}

	/// <summary>
	/// Local paths are made absolute with Path.GetFullPath and paths containing :// are kept as
	/// given. Tree nodes win over locator-only IDs, and 0 means no match.
	/// </summary>
	protected uint GetItemIdForPath(string path)
	{
		NormalizeUncPath(ref path);
		string canonicalPath;
		if (path.Contains("://"))
			canonicalPath = path;
		else
			canonicalPath = Path.GetFullPath(path);

		if (m_PathToNode.TryGetValue(canonicalPath, out var nodes) && nodes.Count > 0)
			return nodes.First().id;

		if (m_PathToItemID.TryGetValue(canonicalPath, out var rv))
			return rv;

		return 0;
	}

	#region IVsUIHierarchy implementations
	public int Unused0()
	{
		throw new UnsupportedOperationException();
	}

	public int AdviseHierarchyEvents(IVsHierarchyEvents sink, out uint cookie)
	{
		return m_EventManager.Advise(sink, out cookie);
	}

	/// <summary>
	/// To unregister for notification of changes in the hierarchy, the hierarchy event listener calls IVsHierarchy.UnadviseHierarchyEvents. 
	/// The hierarchy  implementation should release the event connection point.
	/// </summary>
	/// <param name="cookie">Supplies the cookie returned from the IVsHierarchy.AdviseHierarchyEvents method.</param>
	/// <returns>If the method succeeds, it returns S_OK; otherwise it returns an error.</returns>
	public int UnadviseHierarchyEvents(uint cookie)
	{
		return m_EventManager.Unadvise(cookie);
	}

	public int Unused1()
	{
		throw new UnsupportedOperationException();
	}

	public int Unused2()
	{
		throw new UnsupportedOperationException();
	}

	public int Unused3()
	{
		throw new UnsupportedOperationException();
	}

	public int Unused4()
	{
		throw new UnsupportedOperationException();
	}

	/// <summary>
	/// Queries the status of a standard verb or the Rename verb. 
	/// </summary>
	/// <param name="itemId">Item identifier of the hierarchy node.</param>
	/// <param name="cmdGroup">Unique identifier of the command group. </param>
	/// <param name="cCmds">Count of commands.</param>
	/// <param name="prgCmds">Volatile status of the command.</param>
	/// <param name="pCmdText">Name of the command.</param>
	/// <returns>VSConstants.S_OK if the command status was determined, otherwise an error is returned to designate whether the command is supported or not.</returns>
	public int QueryStatusCommand(uint itemId, ref Guid cmdGroup, uint cCmds, OLECMD[] prgCmds, IntPtr pCmdText)
	{
		// Answers only for live nodes. Clipboard commands are judged from the current shell
		// selection, not from itemId; other mapped commands ask the node's f_2 handler, where null
		// leaves the command unhandled, false hides it and true enables it. If nothing was handled
		// the result is OLECMDERR_E_NOTSUPPORTED.
		var node = GetItem(itemId, false);
		if (node != null)
		{
			var cmds = m_CommandMaps.GetOrDefault(cmdGroup);
			bool handledAtLeastOneCommand = false;
			if (cmds != null)
			{
				for (int i = 0; i < (int)cCmds; i++)
				{
					object cmdenum = cmds.GetOrDefault(prgCmds[i].cmdID);

					bool avoidRouting = false;

					if (cmdenum is ClipboardCommand builtinCmd)
					{
						switch (builtinCmd)
						{
							case ClipboardCommand.Copy:
							case ClipboardCommand.Cut:
								if (!CanCutCopySelectedItems(GetSelectedItems()))
									break;
								prgCmds[i].cmdf = (uint)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_ENABLED);
								avoidRouting = true;
								break;

							case ClipboardCommand.Paste:
								if (CanPasteCommand(GetSelectedItems()))
								{
									prgCmds[i].cmdf = (uint)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_ENABLED);
									avoidRouting = true;
								}
								break;
						}
					}

					if (avoidRouting)
						handledAtLeastOneCommand = true;
					else if (cmdenum != null)
					{
						bool? canRecurse = node.f_2()?.QueryCommandState(cmdenum);
						if (canRecurse.HasValue)
						{
							if (!canRecurse.Value)
								prgCmds[i].cmdf = (uint)(OLECMDF.OLECMDF_INVISIBLE);
							else
								prgCmds[i].cmdf = (uint)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_ENABLED);

							handledAtLeastOneCommand = true;
						}
					}
				}
			}

			if (handledAtLeastOneCommand)
				return SuccessCode;
		}
		return (int)OleConstants.OLECMDERR_E_NOTSUPPORTED;
	}

	/// <summary>
	/// Bolding goes through the hierarchy window's ExpandItem; any failure, including a missing
	/// window, is swallowed.
	/// </summary>
	private void SetItemBold(uint itemId, bool bold)
	{
		try
		{
			IVsUIHierarchyWindow window = VsShellUtilities.GetUIHierarchyWindow(package, new Guid("3AE79031-E1BC-11D0-8F78-00A0C9110057"));
			if (bold)
				window.ExpandItem(this, itemId, EXPANDFLAGS.EXPF_BoldItem);
			else
				window.ExpandItem(this, itemId, EXPANDFLAGS.EXPF_UnBoldItem);
		}
		catch
		{
		}
	}

	/// <summary>
	/// Builds the selection from the shell. A single selected item must belong to a HierarchyBase
	/// and be a known ID, or GetItemRecord throws. For multi-selection, hierarchy pointers are
	/// omitted when all items share one hierarchy, hence the fallback to it; items of other
	/// hierarchies are kept only if those are HierarchyBase, and unknown IDs are skipped, so nodes
	/// may come from another instance.
	/// </summary>
	private List<HierarchyNode> GetSelectedItems()
	{
		var result = new List<HierarchyNode>();
		IVsMonitorSelection monitorSelection = siteServiceProvider.GetService(typeof(IVsMonitorSelection)) as IVsMonitorSelection;
		IntPtr hierarchyPtr;
		uint selectedItemId;
		IVsMultiItemSelect multiSelect;
		IntPtr selectionContainer;
		ErrorHandler.ThrowOnFailure(monitorSelection.GetCurrentSelection(out hierarchyPtr, out selectedItemId, out multiSelect, out selectionContainer));
		if (selectedItemId != NilItemId && hierarchyPtr != IntPtr.Zero)
		{
			IVsHierarchy hierarchy = Marshal.GetObjectForIUnknown(hierarchyPtr) as IVsHierarchy;
			if (selectedItemId != VSConstants.VSITEMID_SELECTION)
			{
				if (hierarchy is HierarchyBase)
					result.Add(((HierarchyBase)hierarchy).GetItemRecord(selectedItemId, true));
			}
			else if (multiSelect != null)
			{
				uint itemCount;
				int isSingleHierarchyValue;
				ErrorHandler.ThrowOnFailure(multiSelect.GetSelectionInfo(out itemCount, out isSingleHierarchyValue));
				bool isSingleHierarchy = isSingleHierarchyValue != 0;
				if (!isSingleHierarchy || isSingleHierarchy && hierarchy is HierarchyBase)
				{
					VSITEMSELECTION[] items = new VSITEMSELECTION[(int)itemCount];
					uint flags = isSingleHierarchy ? (uint)__VSGSIFLAGS.GSI_fOmitHierPtrs : 0;
					ErrorHandler.ThrowOnFailure(multiSelect.GetSelectedItems(flags, itemCount, items));
					foreach (VSITEMSELECTION selection in items)
					{
						if (isSingleHierarchy || selection.pHier is HierarchyBase)
						{
							HierarchyNode node = ((selection.pHier ?? hierarchy) as HierarchyBase)?.GetItemRecord(selection.itemid, false);
							if (node != null)
								result.Add(node);
						}
					}
				}
			}
		}
		return result;
	}

	public int ExecCommand(uint itemid, ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
	{
		// Right-click shows the selection's context menu. Double-click or Enter opens the item
		// unless it handles opening itself: a local file only when it exists on disk, a remote one
		// only when HierarchyRoot is set; that path then falls through to
		// OLECMDERR_E_NOTSUPPORTED. Standard cut, copy and paste act on the current selection.
		HierarchyNode node = GetItemRecord(itemid, false);
		if (pguidCmdGroup == VsMenus.guidVsUIHierarchyWindowCmds)
		{
			var cmd = (VSConstants.VsUIHierarchyWindowCmdIds)(int)nCmdID;
			if (cmd == VSConstants.VsUIHierarchyWindowCmdIds.UIHWCMDID_RightClick)
				return ShowContextMenuForSelection(GetSelectedItems(), pvaIn);

			if (cmd == VSConstants.VsUIHierarchyWindowCmdIds.UIHWCMDID_DoubleClick || cmd == VSConstants.VsUIHierarchyWindowCmdIds.UIHWCMDID_EnterKey)
			{
				if (node != null && (node.Item as IObservableTreeItem)?.HandlesOpen() != true)
				{
					DocumentLocator location = node.Item?.g_2() ?? default(DocumentLocator);
					if (itemid != RootItemId)
					{
						if (location.d == DocumentKind.Local && location.IsValid() && File.Exists(node.Item.g_2().DisplayName))
							documentManager.OpenDocument(new ItemKey(this, node.id), node.Item.g_2(), RunningDocumentTracker.OpenMode.Default, true, default(Guid), null);
						else if (location.d == DocumentKind.Remote && HierarchyRoot != null)
							documentManager.OpenDocument(new ItemKey(this, node.id), node.Item.g_2(), RunningDocumentTracker.OpenMode.Default, true, default(Guid), null);
					}
				}
			}
		}

		if (pguidCmdGroup == typeof(VSConstants.VSStd97CmdID).GUID)
		{
			if (nCmdID == (uint)VSConstants.VSStd97CmdID.Cut)
			{
				HandleCutOrCopy(GetSelectedItems(), true);
				return SuccessCode;
			}
			else if (nCmdID == (uint)VSConstants.VSStd97CmdID.Copy)
			{
				HandleCutOrCopy(GetSelectedItems(), false);
				return SuccessCode;
			}
			else if (nCmdID == (uint)VSConstants.VSStd97CmdID.Paste)
			{
				HandlePaste(GetSelectedItems());
				return SuccessCode;
			}
		}
		return (int)OleConstants.OLECMDERR_E_NOTSUPPORTED;
	}

	/// <summary>
	/// Per-item record tying a ProjectItem2 to its fixed ID and parent node, with a lazily built
	/// browse object and the flags value from SetItemAttribute; its OnChildrenChanged handler
	/// forwards the item's child-collection events to the owner.
	/// </summary>
	private class HierarchyNode
	{
		public readonly HierarchyBase owner;
		private ProjectItem2 m_Item;
		public readonly uint id;
		public readonly HierarchyNode parent;
		public ProjectConfigPagesProvider itemObject;
		public bool objectCreated;
		public int flags;

		public HierarchyNode(HierarchyBase h, ProjectItem2 item, uint id, HierarchyNode parent)
		{
			owner = h;
			Item = item;
			this.id = id;
			this.parent = parent;
		}

		public ProjectItem2 Item
		{
			get => m_Item;
			private set => m_Item = value;
		}

		/// <summary>
		/// Swapping in a different item drops the cached browse object so EnsureItemObject builds a
		/// new one; the same item keeps it.
		/// </summary>
		public void SetItem(ProjectItem2 item)
		{
			if (Item == item)
				return;

			Item = item;
			itemObject = null;
			objectCreated = false;
		}

		public override string ToString()
		{
			return Item?.b_2();
		}

		internal void OnChildrenChanged(object s, NotifyCollectionChangedEventArgs e)
		{
			owner.OnNodeChildrenChanged(this, e);
		}
	}
	#endregion

	#region IVsPersistHierarchyItem2 implementations
	/// <summary>
	/// Asks the document data for its dirty state through IVsPersistDocData, then
	/// IPersistFileFormat; data supporting neither gives FailCode with pfDirty 0.
	/// </summary>
	public int IsItemDirty(uint itemid, IntPtr punkDocData, out int pfDirty)
	{
		object docData = Marshal.GetObjectForIUnknown(punkDocData);
		IVsPersistDocData persistDocData = docData as IVsPersistDocData;
		if (persistDocData != null)
			return persistDocData.IsDocDataDirty(out pfDirty);

		IPersistFileFormat persistFile = docData as IPersistFileFormat;
		if (persistFile != null)
			return persistFile.IsDirty(out pfDirty);

		pfDirty = 0;
		return FailCode;
	}

	public int SaveItem(VSSAVEFLAGS dwSave, string pszSilentSaveAsName, uint itemid, IntPtr punkDocData, out int pfCanceled)
	{
		// Save As Copy goes through the shell with IPersistFileFormat and every other mode through
		// IVsPersistDocData; a failing save throws. The locator then comes from the node, else
		// from GetOrAddItemId's table, else default, and OnItemSaved receives pszSilentSaveAsName.
		pfCanceled = 0;
		IVsUIShell shell = new Microsoft.VisualStudio.Shell.ServiceProvider(serviceProvider).GetService(typeof(SVsUIShell)) as IVsUIShell;
		string newPath;
		if (dwSave == VSSAVEFLAGS.VSSAVE_SaveCopyAs)
		{
			IPersistFileFormat persistFile = Marshal.GetObjectForIUnknown(punkDocData) as IPersistFileFormat;
			if (persistFile == null)
				return FailCode;
			ErrorHandler.ThrowOnFailure(shell.SaveDocDataToFile(dwSave, persistFile, pszSilentSaveAsName, out newPath, out pfCanceled));
		}
		else
		{
			IVsPersistDocData persistDocData = Marshal.GetObjectForIUnknown(punkDocData) as IVsPersistDocData;
			if (persistDocData == null)
				return FailCode;
			ErrorHandler.ThrowOnFailure(persistDocData.SaveDocData(dwSave, out newPath, out pfCanceled));
		}

		HierarchyNode node = GetItemRecord(itemid, false);
		DocumentLocator location;
		if (node != null)
			location = node.Item.g_2();
		else if (!m_ItemIDToObject.TryGetValue(itemid, out location))
			location = default(DocumentLocator);

		OnItemSaved(itemid, node?.Item, location, pszSilentSaveAsName);
		return SuccessCode;
	}

	/// <summary>
	/// Lets editable items react to a save; derived classes can override it to cover locator-only
	/// items as well.
	/// </summary>
	protected virtual void OnItemSaved(uint itemId, ProjectItem2 item, DocumentLocator location, string path)
	{
		(item as IEditableTreeItem)?.OnSaved(path);
	}

	public int IsItemReloadable(uint itemid, out int pfReloadable)
	{
		throw new UnsupportedOperationException();
	}

	public int ReloadItem(uint itemid, uint dwReserved)
	{
		throw new UnsupportedOperationException();
	}

	protected bool IgnoreFileChangesFlag
	{
		get { return m_WaitForSpecificVersion; }
		private set { m_WaitForSpecificVersion = value; }
	}

	/// <summary>
	/// Only the root's request is honored, as one hierarchy-wide flag; other items get
	/// NotImplementedCode.
	/// </summary>
	public int IgnoreItemFileChanges(uint itemid, int fIgnore)
	{
		if (itemid == RootItemId)
		{
			IgnoreFileChangesFlag = fIgnore != 0;
			return SuccessCode;
		}
		return NotImplementedCode;
	}
	#endregion

	#region IDisposable methods
	/// <summary>
	/// Releases the clipboard-helper advice if ClipboardHelper was ever used; the document tracker
	/// is disposed by Close instead.
	/// </summary>
	public void Dispose()
	{
		if (m_ClipboardHelper != null)
		{
			m_ClipboardHelper.UnadviseClipboardHelperEvents(m_NotifyClipboardChangedCookie);
			m_ClipboardHelper = null;
		}
	}

	/// <summary>
	/// Throws through ErrorHandler if the solution cannot name this project.
	/// </summary>
	public string GetUniqueProjectName()
	{
		IVsSolution solution = (IVsSolution)(siteServiceProvider.GetService(typeof(SVsSolution)));
		ErrorHandler.ThrowOnFailure(solution.GetUniqueNameOfProject(this, out var path));
		return path;
	}
	#endregion

	/// <summary>
	/// Bit 1 of the requested delete operation selects deletion from disk and bit 2 removal from
	/// the project. Example: 3 yields both flags, 2 only RemoveFromProject.
	/// </summary>
	DeleteItemOperations RemovableItemsFromMask(uint objectID)
	{
		DeleteItemOperations mask = DeleteItemOperations.None;

		if ((objectID & 1) != 0)
			mask |= DeleteItemOperations.DeleteFromDisk;
		if ((objectID & 2) != 0)
			mask |= DeleteItemOperations.RemoveFromProject;

		return mask;
	}

	/// <summary>
	/// Deletion is allowed when the item's own operations overlap the requested ones; items that
	/// are not IEditableTreeItem allow none. An unknown ID throws from GetItem.
	/// </summary>
	public int QueryDeleteItem(uint dwDelItemOp, uint itemID, out int pfCanDelete)
	{
		ProjectItem2 item = GetItem(itemID, true);
		pfCanDelete = 0;
		DeleteItemOperations cmdMask = RemovableItemsFromMask(dwDelItemOp);
		DeleteItemOperations nodeMaks = ((item as IEditableTreeItem)?.GetDeleteOperations()) ?? DeleteItemOperations.None;
		if ((nodeMaks & cmdMask) != 0)
			pfCanDelete = 1;
		return SuccessCode;
	}

	/// <summary>
	/// Repeats the QueryDeleteItem check, closes the item's document, then removes it, deleting
	/// from disk when bit 1 is set. Cancellation becomes E_ABORT; other exceptions propagate.
	/// </summary>
	public int DeleteItem(uint dwDelItemOp, uint itemID)
	{
		try
		{
			ProjectItem2 child = GetItem(itemID, true);
			DeleteItemOperations nodeMaks = ((child as IEditableTreeItem)?.GetDeleteOperations()) ?? DeleteItemOperations.None;
			DeleteItemOperations cmdMask = RemovableItemsFromMask(dwDelItemOp);
			if ((nodeMaks & cmdMask) != 0)
			{
				documentManager.CloseProjectDocument(child.g_2().DisplayName, this, GetService4<SVsSolution, IVsSolution>());
				(child as IEditableTreeItem)?.Remove((dwDelItemOp & 1) != 0);
			}

			return SuccessCode;
		}
		catch (OperationCanceledException)
		{
			return VSConstants.E_ABORT;
		}
	}

	/// <summary>
	/// Throws when n_2 of o does not give a HierarchyNode.
	/// </summary>
	public uint GetItemId(ProjectItem2 o)
	{
		return ((HierarchyNode)o.n_2()).id;
	}

	/// <summary>
	/// Packs the selected draggable items into a data object for clipboard or drag. Each item's
	/// GetDragEffects sees the items accepted before it, and the effects returned are the last
	/// item's; any item reporting none aborts with null. Project references are joined with NUL
	/// separators, an empty one cancels with OperationCanceledException, and the root's DisplayName
	/// is stored alongside.
	/// </summary>
	private ProjectItemsDataObject GetDropIfPossible(out ItemDropEffects supportedEffects)
	{
		var solution = GetService4<SVsSolution, IVsSolution>();
		if (solution == null)
			throw new Exception("Failed to locate the solution object");

		StringBuilder sb = new StringBuilder();
		supportedEffects = 0;
		var dragSources = new List<IDraggableItem>();
		foreach (var item in GetSelectedItems())
		{
			var node = item.Item as IDraggableItem;
			if (node == null)
				continue;

			supportedEffects = node.GetDragEffects(dragSources);
			if (supportedEffects == 0)
				return null;
			dragSources.Add(node);

			string projRef;
			ErrorHandler.ThrowOnFailure(solution.GetProjrefOfItem(this, item.id, out projRef));
			if (string.IsNullOrEmpty(projRef))
				throw new OperationCanceledException();
			sb.Append(projRef);
			sb.Append('\0');
		}

		if (supportedEffects == 0 || sb.Length == 0)
			return null;

		var result = new ProjectItemsDataObject();
		result.AddText(ProjectClipboardFormat.e, sb, true);
		result.AddText(ProjectClipboardFormat.d, new StringBuilder(RootItem.g_2().DisplayName), true);
		return result;
	}

	#region IVsHierarchyDropDataSource implementations
	/// <summary>
	/// Returns SuccessCode even when nothing can be dragged; the null data object and zero effects
	/// carry that result.
	/// </summary>
	public int GetDropInfo(out uint pdwOKEffects, out IDataObject ppDataObject, out IDropSource ppDropSource)
	{
		ppDropSource = null;
		ppDataObject = GetDropIfPossible(out var effects);
		pdwOKEffects = (uint)effects;
		return SuccessCode;
	}

	public int OnDropNotify(int fCancelled, uint dwEffects)
	{
		//This is the notification that the drop is finished
		return SuccessCode;
	}

	#endregion

	/// <summary>
	/// Fills g.Items once from its entries, keeping only known items of HierarchyBase hierarchies
	/// that are IDraggableItem; later calls reuse the array.
	/// </summary>
	private void AfterDragEnter(DraggedItems g)
	{
		if (g.Items == null)
			g.Items = g.Entries.Where(z => z.Hierarchy is HierarchyBase).Select(z => ((HierarchyBase)z.Hierarchy).GetItemRecord(z.ItemId, false)).Select(n => n?.Item as IDraggableItem).Where(z => z != null).ToArray();
	}

	/// <summary>
	/// If at least one of the drop sources supports the current dropEffects, handle the drag.
	/// </summary>
	private ItemDropEffects ProcessDragDrop(DraggedItems g, uint itemid)
	{
		//Encapsulating copy and move
		if (g.Entries != null)
		{
			// Only targets implementing IItemDropTarget accept drops; the result is whatever
			// effects the target grants for the dragged items, 0 meaning refused.
			ProjectItem2 target = GetItem(itemid, false);
			if (target is IItemDropTarget dropTarget)
			{
				AfterDragEnter(g);
				return dropTarget.GetDropEffects(g.Items.OfType<IDraggableItem>());
			}
		}
		return 0;
	}

	#region IVsHierarchyDropDataTarget Members
	public int DragEnter(IDataObject pDataObject, uint grfKeyState, uint itemid, ref uint pdwEffect)
	{
		//First check whether this is a supported drag
		DraggedItems g = DraggedItems.FromDataObject(pDataObject, GetService4<SVsSolution, IVsSolution>());
		// The drag is remembered only when this first target accepts it, so after a refused
		// DragEnter DragOver reports no effect over every item.
		var supportedEffect = ProcessDragDrop(g, itemid);
		if (supportedEffect != 0)
			m_CurrentDrag = g;
		pdwEffect = (uint)supportedEffect;
		return SuccessCode;
	}

	public int DragOver(uint grfKeyState, uint itemid, ref uint pdwEffect)
	{
		pdwEffect = 0;
		if (m_CurrentDrag != null)
		{
			pdwEffect = (uint)ProcessDragDrop(m_CurrentDrag, itemid);
		}
		return SuccessCode;
	}

	public int DragLeave()
	{
		m_CurrentDrag = null;
		return SuccessCode;
	}

	public int Drop(IDataObject pDataObject, uint grfKeyState, uint itemid, ref uint pdwEffect)
	{
		//First check whether this is a supported drag
		m_CurrentDrag = null;

		// Re-reads the data object instead of using m_CurrentDrag and passes pdwEffect to the
		// target unchanged; a target that is not IItemDropTarget gives FailCode.
		DraggedItems g = DraggedItems.FromDataObject(pDataObject, GetService4<SVsSolution, IVsSolution>());
		//Encapsulating copy and move
		if (g.Entries != null)
		{
			ProjectItem2 target = GetItem(itemid, false);
			if (target is IItemDropTarget dropTarget)
			{
				AfterDragEnter(g);
				dropTarget.Drop(g.Items.OfType<IDraggableItem>(), (ItemDropEffects)(int)pdwEffect);
				return SuccessCode;
			}
		}

		return FailCode;
	}

	#endregion
	/// <summary>
	/// Both clipboard events clear the cut highlight from items marked by HandleCutOrCopy; failures
	/// are ignored so the notification still succeeds.
	/// </summary>
	public int OnPaste(int fDataObjectOnClipboard, uint dwEffects)
	{
		try
		{
			ExpandClipboardDestinationItems();
		}
		catch
		{

		}

		return SuccessCode;
	}

	public int OnClear(int fEmptyClipboard)
	{
		try
		{
			ExpandClipboardDestinationItems();
		}
		catch
		{

		}

		return SuccessCode;
	}

	#region Helper methods
	/// <summary>
	/// Does nothing when no items are marked or the hierarchy window is missing; a failing
	/// ExpandItem throws to the caller.
	/// </summary>
	void ExpandClipboardDestinationItems()
	{
		if (pendingCuttingCopingItems.Count == 0)
			return;

		var window = VsShellUtilities.GetUIHierarchyWindow(package, new Guid("3AE79031-E1BC-11D0-8F78-00A0C9110057"));
		if (window != null)
		{
			foreach (var id in pendingCuttingCopingItems)
				ErrorHandler.ThrowOnFailure(window.ExpandItem(this, id, EXPANDFLAGS.EXPF_UnCutHighlightItem));
		}
	}

	// Returns whether we can paste from clipboard
	private bool CanPasteCommand(IEnumerable<HierarchyNode> selectedNodes)
	{
		// Paste is offered when any selected node accepts drops; the clipboard content is not
		// examined here.
		return selectedNodes.FirstOrDefault(v => v.Item is IItemDropTarget) != null;
	}

	/// <summary>
	/// True only when at least one selected item is draggable and every draggable item reports some
	/// effect given the items accepted before it; non-draggable items are skipped.
	/// </summary>
	private bool CanCutCopySelectedItems(IEnumerable<HierarchyNode> selectedNodes)
	{
		ItemDropEffects allSupportedFlags = 0;
		var nodeList = new List<IDraggableItem>();
		foreach (var item in selectedNodes)
		{
			var node = item.Item as IDraggableItem;
			if (node == null)
				continue;

			allSupportedFlags = node.GetDragEffects(nodeList);
			if (allSupportedFlags == 0)
				return false;
			nodeList.Add(node);
		}
		return nodeList.Count > 0;
	}

	/// <summary>
	/// Getting the helper also subscribes this hierarchy to its events, through which OnPaste and
	/// OnClear are delivered.
	/// </summary>
	private IVsUIHierWinClipboardHelper ClipboardHelper
	{
		get
		{
			if (m_ClipboardHelper == null)
			{
				m_ClipboardHelper = GetService4<SVsUIHierWinClipboardHelper, IVsUIHierWinClipboardHelper>();
				m_ClipboardHelper.AdviseClipboardHelperEvents(this, out m_NotifyClipboardChangedCookie);
			}
			return m_ClipboardHelper;
		}
	}

	// Cuts or copies the selected items of current hierarchy
	private void HandleCutOrCopy(IEnumerable<HierarchyNode> selectedNodes, bool cut)
	{
		// The clipboard receives whatever GetDropIfPossible builds from the current shell
		// selection, which may be null; selectedNodes only decides which items get the cut
		// highlight.
		ItemDropEffects allSupportedFlags;
		ProjectItemsDataObject dataObject = GetDropIfPossible(out allSupportedFlags);

		ErrorHandler.ThrowOnFailure(OleClipboard.OleSetClipboard(dataObject));

		if (cut)
		{
			ClipboardHelper.Cut(dataObject);
			var hierWindow = VsShellUtilities.GetUIHierarchyWindow(package,
								new Guid("3AE79031-E1BC-11D0-8F78-00A0C9110057"));
			if (hierWindow != null)
			{
				// The first node replaces any earlier cut highlight and later ones add to it; each
				// ID is remembered so the highlight can be cleared after paste or clear.
				bool seenFirstItem = true;
				foreach (HierarchyNode n in selectedNodes)
				{
					ErrorHandler.ThrowOnFailure(hierWindow.ExpandItem(this, n.id, seenFirstItem ? EXPANDFLAGS.EXPF_CutHighlightItem : EXPANDFLAGS.EXPF_AddCutHighlightItem));
					pendingCuttingCopingItems.Add(n.id);
					seenFirstItem = false;
				}
			}
		}
		else
			ClipboardHelper.Copy(dataObject);
	}

	// Pastes the selected items
	private void HandlePaste(IEnumerable<HierarchyNode> selectedNodes)
	{
		// Targets the first selected drop target and returns silently if there is none, the
		// clipboard is empty, or the target grants no effect. The granted effect goes to the
		// clipboard helper and then to the target's Drop.
		HierarchyNode currentSelectedNode = selectedNodes.FirstOrDefault(v => v.Item is IItemDropTarget);
		if (currentSelectedNode == null)
			return;

		IDataObject dataObject;
		OleClipboard.OleGetClipboard(out dataObject);
		if (dataObject == null)
			return;

		DraggedItems g = DraggedItems.FromDataObject(dataObject, GetService4<SVsSolution, IVsSolution>());

		var destination = ProcessDragDrop(g, currentSelectedNode.id);
		if (destination == 0)
			return;

		ClipboardHelper.Paste(dataObject, (uint)destination);

		//Encapsulating copy and move
		if (g.Entries != null)
		{
			AfterDragEnter(g);
			(currentSelectedNode.Item as IItemDropTarget).Drop(g.Items.OfType<IDraggableItem>(), destination);
		}
	}
	/// <summary>
	/// Item-type GUID reported for linked files by GetGuidForItemType.
	/// </summary>
	private static readonly Guid SpecialFolderGuid = new Guid("7AC8028F-AEC1-405D-9DB9-9E81BE2A623B");
	#endregion

	/// <summary>
	/// Opens the specified file in the given editor.
	/// </summary>
	/// <param name="fullpath">Path to the physical file.</param>
	/// <param name="openFlags">Editor opening flags.</param>
	/// <param name="editorType">A GUID representing editor type.</param>
	/// <param name="physicalView">Physical view of the editor.</param>
	/// <param name="logicalView">A GUID representing the logical view.</param>
	/// <param name="punkDocDataExisting">The docdata of the existing document</param>
	/// <param name="windowFrame">The resulting window frame</param>
	protected void OpenItemEditor(string fullpath, uint openFlags,
		ref Guid editorType, string physicalView, ref Guid logicalView, IntPtr punkDocDataExisting, out Microsoft.VisualStudio.Shell.Interop.IVsWindowFrame windowFrame)
	{
		// Opens under the parent hierarchy and item ID set on the root through SetProperty, not
		// under this hierarchy; nothing opens when either service is missing, and a shell failure
		// throws.
		windowFrame = null;
		IVsUIShellOpenDocument openDoc = GetService4<SVsUIShellOpenDocument, IVsUIShellOpenDocument>();
		IServiceProvider hierarchyServiceProvider = GetService4<IServiceProvider, IServiceProvider>();
		if (hierarchyServiceProvider != null && openDoc != null)
		{
			string fileName = Path.GetFileName(fullpath);

			ErrorHandler.ThrowOnFailure(openDoc.OpenSpecificEditor(
				openFlags, fullpath, ref editorType, physicalView, ref logicalView, fileName, (IVsUIHierarchy)siteHierarchy,
				(uint)SiteHierarchyitemid, punkDocDataExisting, hierarchyServiceProvider, out windowFrame));
		}
	}

	/// <summary>
	/// Counts nested tree updates on the owner; when the outermost scope ends, open documents are
	/// re-matched to item IDs once. Example: tracking a root with two children opens three nested
	/// scopes and re-matches once.
	/// </summary>
	private class UpdateScope : IDisposable
	{
		private HierarchyBase m_Owner;

		public UpdateScope(HierarchyBase owner)
		{
			m_Owner = owner;
			m_Owner.m_MonikerCount++;
		}

		public void Dispose()
		{
			if (--m_Owner.m_MonikerCount == 0)
				m_Owner.UpdateAllOpenDocumentIDs();
		}
	}

	/// <summary>
	/// Shared value for a dynamic command range: baseId is the first command ID and target the key
	/// passed to GetDynamicMenuItems.
	/// </summary>
	private class ItemCookie
	{
		public uint baseId;
		public object target;
	}

	/// <summary>
	/// Parent ID saved for a forgotten node; a node without a parent records RootItemId.
	/// </summary>
	private struct ParentItemRef
	{
		public uint parentItemId;

		public ParentItemRef(HierarchyNode node)
		{
			parentItemId = node.parent?.id ?? RootItemId;
		}
	}

	/// <summary>
	/// Command target for a context menu, bound to the nodes selected when the menu opened. IDs are
	/// resolved through the owner's command maps: dynamic ranges go to items listed by the nodes'
	/// handlers, clipboard commands to the owner's handlers, and other commands to every node whose
	/// handler enables them.
	/// </summary>
	private class CommandTarget : IOleCommandTarget, ISelectionCommandTarget
	{
		private List<HierarchyNode> m_Nodes;
		private HierarchyBase m_Owner;
		/// <summary>
		/// One-entry cache of the last dynamic list, so querying every command of a range asks the
		/// handlers only once per key.
		/// </summary>
		private IDynamicMenuItem[] m_CachedItems;
		private object m_CachedKey;

		public CommandTarget(List<HierarchyNode> nodes, HierarchyBase owner)
		{
			m_Nodes = nodes;
			m_Owner = owner;
		}

		public int QueryStatus(ref Guid pguidCmdGroup, uint cCmds, OLECMD[] prgCmds, IntPtr pCmdText)
		{
			bool handledAtLeastOneCommand = false;
			var cmds = m_Owner.m_CommandMaps.GetOrDefault(pguidCmdGroup);
			if (cmds != null)
			{
				for (int i = 0; i < (int)cCmds; i++)
				{
					object commandKey = cmds.GetOrDefault(prgCmds[i].cmdID);
					bool avoidRouting = false;

					// Clipboard commands are judged on the menu's nodes rather than on the live
					// selection.
					if (commandKey is ClipboardCommand builtinCmd)
					{
						switch (builtinCmd)
						{
							case ClipboardCommand.Copy:
							case ClipboardCommand.Cut:
								if (!m_Owner.CanCutCopySelectedItems(m_Nodes))
									break;
								prgCmds[i].cmdf = (uint)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_ENABLED);
								avoidRouting = true;
								break;

							case ClipboardCommand.Paste:
								if (m_Owner.CanPasteCommand(m_Nodes))
								{
									prgCmds[i].cmdf = (uint)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_ENABLED);
									avoidRouting = true;
								}
								break;
						}
					}

					if (avoidRouting)
						handledAtLeastOneCommand = true;
					else if (commandKey is ItemCookie cookie)
					{
						// The index is the command ID minus the range base; IDs past the list are
						// supported but invisible, and an empty or missing list leaves the command
						// unhandled with cmdf 0.
						IDynamicMenuItem[] items = GetDynamicItems(cookie.target);
						prgCmds[i].cmdf = 0;
						if (items != null && items.Length != 0)
						{
							IDynamicMenuItem item = items.TryGet((int)(prgCmds[i].cmdID - cookie.baseId));
							if (item != null)
							{
								handledAtLeastOneCommand = true;
								prgCmds[i].cmdf = (uint)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_ENABLED);
								// When the caller asks for the name, the item's text goes into the
								// OLECMDTEXT buffer: flags at offset 0, written length at 4,
								// buffer size read from 8, characters from 12. The text is cut to
								// the buffer size. Example: Build plus terminator is 6 characters,
								// so a buffer of 4 receives Buil without a terminator.
								if (pCmdText != IntPtr.Zero)
								{
									int textFlags = Marshal.ReadInt32(pCmdText, 0);
									if (textFlags == (int)OLECMDTEXTF.OLECMDTEXTF_NAME)
									{
										Marshal.WriteInt32(pCmdText, 0, (int)OLECMDTEXTF.OLECMDTEXTF_NAME);
										int bufferSize = Marshal.ReadInt32(pCmdText, 8);
										char[] text = (item.ToString() + "\0").ToCharArray();
										int length = Math.Min(text.Length, bufferSize);
										Marshal.WriteInt32(pCmdText, 4, length);
										Marshal.Copy(text, 0, new IntPtr((long)pCmdText + 12L), length);
									}
								}
							}
							else
								prgCmds[i].cmdf = (uint)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_INVISIBLE);
						}
					}
					else if (commandKey != null)
					{
						// Each node's handler votes and null votes are dropped; any false hides
						// the command, otherwise it is enabled. Example: true, null, false hides
						// it; true and null enable it.
						bool?[] states = m_Nodes.Select(n => n.Item.f_2()?.QueryCommandState(commandKey)).Distinct().Where(s => s.HasValue).ToArray();
						if (states.Length != 0)
						{
							if (states.Contains(false))
								prgCmds[i].cmdf = (uint)OLECMDF.OLECMDF_INVISIBLE;
							else
								prgCmds[i].cmdf = (uint)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_ENABLED);
							handledAtLeastOneCommand = true;
						}
					}
				}
			}

			if (handledAtLeastOneCommand)
				return SuccessCode;
			return (int)OleConstants.OLECMDERR_E_NOTSUPPORTED;
		}

		/// <summary>
		/// Takes the first non-null list from the nodes' handlers that are IDynamicMenuHandler and
		/// caches it under the key, caching a null result too.
		/// </summary>
		private IDynamicMenuItem[] GetDynamicItems(object key)
		{
			IDynamicMenuItem[] result = null;
			if (m_CachedKey?.Equals(key) ?? false)
				result = m_CachedItems;
			else
			{
				foreach (HierarchyNode node in m_Nodes)
				{
					if (result == null)
						result = (node.Item.f_2() as IDynamicMenuHandler)?.GetDynamicMenuItems(key);
					if (result != null)
						break;
				}
				m_CachedItems = result;
				m_CachedKey = key;
			}
			return result;
		}

		public int Exec(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
		{
			var cmds = m_Owner.m_CommandMaps.GetOrDefault(pguidCmdGroup);
			object commandKey = cmds?.GetOrDefault(nCmdID);

			// Runs the dynamic item at nCmdID minus the range base; a failure is reported and
			// still returns SuccessCode, while an out-of-range item gives
			// OLECMDERR_E_NOTSUPPORTED.
			if (commandKey is ItemCookie cookie)
			{
				try
				{
					IDynamicMenuItem item = GetDynamicItems(cookie.target)?.TryGet((int)(nCmdID - cookie.baseId));
					if (item == null)
						return (int)OleConstants.OLECMDERR_E_NOTSUPPORTED;
					item.Start();
				}
				catch (Exception ex)
				{
					ErrorReporter2.r(ex, true);
				}
				return SuccessCode;
			}

			if (commandKey != null)
			{
				if (commandKey is ClipboardCommand builtinCmd)
				{
					switch (builtinCmd)
					{
						case ClipboardCommand.Cut:
							m_Owner.HandleCutOrCopy(m_Nodes, true);
							return SuccessCode;
						case ClipboardCommand.Copy:
							m_Owner.HandleCutOrCopy(m_Nodes, false);
							return SuccessCode;
						case ClipboardCommand.Paste:
							m_Owner.HandlePaste(m_Nodes);
							return SuccessCode;
					}
				}

				// Only nodes whose handler explicitly returns true receive the command.
				var handlers = new List<IItemCommandHandler>();
				foreach (HierarchyNode node in m_Nodes)
				{
					IItemCommandHandler handler = node.Item.f_2();
					if (handler != null && handler.QueryCommandState(commandKey) == true)
						handlers.Add(node.Item.f_2());
				}

				bool handled = handlers.Count > 0;
				// A group handler may take over several handlers at once: those it reports are
				// removed, and it skips its own HandleCommand when it processed itself. Example:
				// with handlers A, B, C and group handler A reporting A and C, only B runs next.
				// Errors are reported per handler and the loop goes on.
				while (handlers.Count > 0)
				{
					IItemCommandHandler handler = handlers.First();
					try
					{
						bool processedByGroup = false;
						if (handler is IGroupCommandHandler groupHandler)
						{
							IItemCommandHandler[] processed;
							groupHandler.Process(this, commandKey, handlers.ToArray(), out processed);
							if (!processed.IsNullOrEmpty())
							{
								handlers = handlers.Except(processed).ToList();
								processedByGroup = !handlers.Contains(handler);
							}
						}

						if (!processedByGroup)
							handler.HandleCommand(this, commandKey);
					}
					catch (Exception ex)
					{
						ErrorReporter2.r(ex, true);
					}
					handlers.Remove(handler);
				}

				// Succeeds when at least one handler accepted the command, even if one of them
				// threw.
				if (handled)
					return SuccessCode;
			}
			return (int)OleConstants.OLECMDERR_E_NOTSUPPORTED;
		}
	}
}
