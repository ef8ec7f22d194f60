/*
 * Contracts for the Code Explorer tool window. A controller offers several view modes, each
 * pairing a view with an icon. The active view exposes filters, favorites, selection by FQN and a
 * details pane. The global view drives a symbol lookup that filters, scrolls, selects and
 * navigates items, runs semantic searches and updates its state. A persistence manager stores
 * per-symbol flags and which global filters are on.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;
using Dravidor;
using VelmeNex.WPF.SmartTextEditors;
using GalleRio.IntelliSense;
using VisualGDBExtensibility;

namespace VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer
{
	/// <summary>
	/// Through its two base interfaces each item also has Name, ColoredBlocks, FQN, TokenType and
	/// GetInternalID.
	/// </summary>
	public interface IGlobalSymbolItem : IHighlightableItem, ILanguageEntityItem
	{
		GlobalSymbolIcon Icon { get; }
		HierarchicalNodeInfo Hierarchy { get; }
		void ToggleExpanded();

		bool IsFavorite { get; set; }
		bool CanFavorite { get; }
	}

	/// <summary>
	/// Only bit 1 is defined, so a symbol's flags are either IsFavorite or None.
	/// </summary>
	[Flags]
	public enum GlobalSymbolFlags
	{
		None = 0,
		IsFavorite = 1,
	}

	/// <summary>
	/// Keeps flags keyed by a symbol ID string, plus the selected node ID and the global filter
	/// states.
	/// </summary>
	public interface IGlobalSymbolPersistenceManager
	{
		GlobalSymbolFlags GetFlags(string symbolID);
		/// <summary>
		/// The caller names the flags and passes the bool add; requestor is null when left out.
		/// </summary>
		void UpdateFlags(string symbolID, GlobalSymbolFlags flags, bool add, object requestor = null);
		string SelectedNodeID { get; set; }
		event EventHandler<SymbolFlagsChangedEventArgs> SymbolFlagsChanged;

		IFilterPersistenceManager GlobalFilters { get; }
	}

	/// <summary>
	/// Filter state here is keyed only by the filter's name string.
	/// </summary>
	public interface IFilterPersistenceManager
	{
		bool IsFilterEnabled(string filterName);
		void SetFilterEnabled(string filterName, bool enabled);
	}

	/// <summary>
	/// Display switches for the per-file outline. Every member can be read and written except
	/// CommentRules, which only exposes the rules, and each rule has its own settable IsEnabled.
	/// </summary>
	public interface IOutlineViewSettings
	{
		bool ShowScopes { get; set; }
		bool ShowFunctionArgs { get; set; }
		bool ShowTemplateArgs { get; set; }
		bool ShowTags { get; set; }
		bool ShowVariables { get; set; }
		bool TrackSelection { get; set; }
		bool UpdateAutomatically { get; set; }
		bool SingleClickNavigation { get; set; }

		bool ShowScopeBar { get; set; }

		bool ShowBlocksInsideFunctions { get; set; }
		bool ShowBlocksInsideVariables { get; set; }
		bool ShowBlocksOutsideFunctions { get; set; }
		bool ShowBlocksOnlyWithStatements { get; set; }
		bool ShowOtherBlockLikeEntities { get; set; }

		bool ShowIncludeDirectives { get; set; }
		bool ShowPreprocessorMacros { get; set; }
		bool ShowIncludeTree { get; set; }

		bool GroupNearbyMethods { get; set; }

		bool ShowSemanticQuotes { get; set; }

		bool AutoCollapseFunctions { get; set; }
		ICommentRule[] CommentRules { get; }
	}

	/// <summary>
	/// Raises PropertyChanged through INotifyPropertyChanged, so bound UI can follow changes to
	/// these switches.
	/// </summary>
	public interface IGlobalSymbolViewSettings : INotifyPropertyChanged
	{
		bool ShowSymbolsWithoutDefinition { get; set; }
		bool FilterIgnoresArgs { get; set; }
		bool ShowFunctionArgs { get; set; }
		bool ShowTemplateArgs { get; set; }
		bool UpdateAutomatically { get; set; }
		bool ShowObjectTypes { get; set; }
		bool FollowCursor { get; set; }

		bool IndexLocalVariables { get; set; }
		bool FindCommonRoots { get; set; }
	}

	/// <summary>
	/// A live symbol search that can be disposed and reports property changes. Filter holds the
	/// search text, and DisplayedItems is an observable collection, so a bound list sees added and
	/// removed items.
	/// </summary>
	public interface IGlobalSymbolLookup : IDisposable, INotifyPropertyChanged
	{
		Exception Exception { get; }
		string Filter { get; set; }
		bool IsReady { get; }
		System.Collections.ObjectModel.ObservableCollection<IGlobalSymbolItem> DisplayedItems { get; }
		/// <summary>
		/// ScrollBarPosition and ScrollBarViewport can be set, but ScrollBarMaximum is read-only.
		/// </summary>
		double ScrollBarPosition { get; set; }
		double ScrollBarMaximum { get; }
		double ScrollBarViewport { get; set; }
		IGlobalSymbolItem SelectedItem { get; set; }
		string FoundSymbolsLabel { get; }
		ICodeExplorerFilterCollection Filters { get; }

		CodeExplorerStatusMessage Status { get; }

		#region Semantic Search summary

		void SetGlobalFilters(string[] filters);

		/// <summary>
		/// The requests are a params array, so one DiagnosticEntry can be passed without building
		/// an array, next to a single PixelSize value.
		/// </summary>
		BrowserSession.SymbolEntry[] PerformSemanticSearch(PixelSize parameters, params DiagnosticEntry[] requests);

		#endregion

		bool HierarchicalView { get; set; }

		IGlobalSymbolViewSettings ViewSettings { get; set; }

		/// <summary>
		/// Items are addressed by a uint ID: LookupEntryByName returns one, and
		/// GetItemDefinitionLocation and GoToItem take it back.
		/// </summary>
		uint LookupEntryByName(string name);
		FileAndLine GetItemDefinitionLocation(uint itemID);
		void GoToItem(uint itemID);
		void ExpandPathToFilterMatches();

		/// <summary>
		/// UpdateState reports its outcome as a ServiceResult, not by throwing.
		/// </summary>
		ServiceResult UpdateState();

		bool SelectItemByFQN(string value);

		bool Canceled { get; }

		/// <summary>
		/// The int argument is read according to the ScrollType value, Relative or Absolute.
		/// </summary>
		void Scroll(ScrollType type, int argument);

		/// <summary>
		/// Raw WPF key events are forwarded here, so the lookup handles keys before the list
		/// control does.
		/// </summary>
		void PreviewKeyDown(KeyEventArgs e);

		void CancelSemanticSearch();
	}

	/// <summary>
	/// ActiveView has no setter, so through this contract the shown view changes only by setting
	/// SelectedViewMode to one of ViewModes.
	/// </summary>
	public interface ICodeExplorerController : INotifyPropertyChanged, IDisposable
	{
		ICodeExplorerViewMode[] ViewModes { get; }
		ICodeExplorerViewMode SelectedViewMode { get; set; }
		ICodeExplorerView ActiveView { get; }

		/// <summary>
		/// Receives Visible or Hidden, the two values of CodeExplorerState.
		/// </summary>
		void OnStateChanged(CodeExplorerState state);

		bool ShowAutomatically { get; set; }
		bool ShowHideCheckbox { get; set; }

		void RunGlobalFavoritesCommand(Severity command);
	}

	public enum CodeExplorerOutlineViewMode
	{
		Structure,
		References,
		Relations,
		List,
	}

	/// <summary>
	/// SelectionFQN can be set as well as read, so a selection can be pushed into the view by name.
	/// CanShowDetails is read-only alongside the settable ShowDetails.
	/// </summary>
	public interface ICodeExplorerView : INotifyPropertyChanged
	{
		bool IsEnabled { get; }
		CodeExplorerStatusMessage Status { get; }
		ICodeExplorerFilterController Filter { get; }
		bool ShowFavoritesOnly { get; set; }
		bool ShowDetails { get; set; }
		bool CanShowDetails { get; }

		void PreviewMouseDown(MouseButtonEventArgs e);

		string SelectionFQN { get; set; }

		ICodeExplorerDetailsView Details { get; }
		IRefactorScriptRunner RefactorScriptRunner { get; }
	}

	public interface IRefactorScriptRunner
	{
		void RunRefactorScript();
	}

	public interface IDynamicTooltip
	{
		string Text { get; }
	}

	/// <summary>
	/// One entry of the outline's Scope array, with text, a suffix, an icon and a click handler.
	/// </summary>
	public interface ICodeExplorerOutlineScopeItem
	{
		string ScopeText { get; }
		string ScopeSuffix { get; }
		GlobalSymbolIcon Icon { get; }
		void HandleClick();
	}

	/// <summary>
	/// Scroll requests from this pane carry SemanticTreeNode items, while those from
	/// ICodeExplorerOutlineView carry IFileOutlineItem.
	/// </summary>
	public interface ICodeExplorerOutlineDetailsView : ICodeExplorerDetailsView
	{
		bool TrackTargetEntities { get; set; }
		CodeExplorerOutlineViewMode Mode { get; set; }
		string FileName { get; }

		event EventHandler<ScrollRequestEventArgs<SemanticTreeNode>> RequestScrollItemIntoView;
		bool ShowLocalVariables { get; set; }
		bool SortPlainListByTypes { get; set; }
		bool GroupReferencesByEntities { get; set; }
	}

	/// <summary>
	/// A details pane is told about visibility through OnIsVisibleChanged and announces it through
	/// the IsVisibleChanged event.
	/// </summary>
	public interface ICodeExplorerDetailsView
	{
		bool DetailsLoaded { get; }
		InputNodeTree DetailNodes { get; }
		SemanticTreeNode SelectedDetailNode { get; set; }
		ICodeExplorerFilterController DetailFilter { get; }
		void OnIsVisibleChanged(bool isVisible);
		event EventHandler<VisibilityChangedEventArgs> IsVisibleChanged;
	}

	/// <summary>
	/// Has its own ActiveLookup like ICodeExplorerGlobalView, and adds scope, argument, favorite
	/// and type-based filters for the detail nodes, a loading text and a way to cancel loading.
	/// </summary>
	public interface ICodeExplorerGlobalDetailsView : ICodeExplorerDetailsView
	{
		IGlobalSymbolLookup ActiveLookup { get; }
		bool ShowDetailScopes { get; set; }
		bool ShowDetailFunctionArgs { get; set; }
		bool ShowDetailTemplateArgs { get; set; }
		bool ExpandTopLevelDetailNodes { get; set; }
		void ExpandOneLevel();
		CodeExplorerDetailTypeFilters TypeBasedFilters { get; }
		ICodeExplorerFilterCollection DetailTokenTypeFilters { get; }
		string LoadingText { get; }
		void CancelDetailLoad();
		bool ShowFavoritesOnlyInDetail { get; set; }
		ResetFilterCommand DetailFilterResetCommand { get; }
	}

	/// <summary>
	/// Extends the common view with the active lookup, multi-item selection, view settings, an
	/// outdated message and Reload.
	/// </summary>
	public interface ICodeExplorerGlobalView : ICodeExplorerView, INotifyPropertyChanged
	{
		IGlobalSymbolLookup ActiveLookup { get; }
		void OnMultipleItemsSelected(IGlobalSymbolItem[] items);
		IGlobalSymbolViewSettings ViewSettings { get; }
		string OutdatedMessage { get; }
		void Reload();
	}

	public enum CodeExplorerState
	{
		Visible,
		Hidden
	}

	/// <summary>
	/// Outline items are navigable through GoTo and take OutlineItemCommand values. IsGrayedOut and
	/// Tooltip are read-only.
	/// </summary>
	public interface IFileOutlineItem : INavigableItem
	{
		void RunCommand(OutlineItemCommand command);
		bool IsGrayedOut { get; }
		IDynamicTooltip Tooltip { get; }
	}

	public interface ICodeExplorerToolControl
	{
		ICodeExplorerController Controller { get; }
	}

	public interface ICodeExplorerViewMode
	{
		ICodeExplorerView View { get; }
		CodeExplorerViewIcon Icon { get; }
	}

	/// <summary>
	/// Tells Scroll how to read its int argument.
	/// </summary>
	public enum ScrollType
	{
		Relative,
		Absolute,
	}
}
