using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Input;
using VelmeNex.WPF.Basics;
using VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer;

namespace CppLanguageService.CodeExplorer
{
	/// <summary>
	/// The global symbols mode of the code explorer (as a flat list or a tree, n1): shows the
	/// language service's global symbol lookup, marks favorites in the favorites list, follows the
	/// caret of the outline when the settings ask for it and reloads after a multi-file search.
	/// </summary>
	internal class CodeExplorerGlobalsView : NotifyPropertyChangedImpl, ICodeExplorerWindow, ICodeExplorerGlobalView
	{
		/// <summary>Keeps the favorite flags of the symbols in the favorites list.</summary>
		class FavoritesPersistence : IGlobalSymbolPersistenceManager, IFilterPersistenceManager
		{
			readonly FavoriteSymbolList favorites;
			readonly HashSet<string> enabledFilters = new HashSet<string>();

			public FavoritesPersistence(FavoriteSymbolList favorites)
			{
				this.favorites = favorites;
			}

			public GlobalSymbolFlags GetFlags(string symbolID)
			{
				return favorites.Contains(symbolID) ? GlobalSymbolFlags.IsFavorite : GlobalSymbolFlags.None;
			}

			public void UpdateFlags(string symbolID, GlobalSymbolFlags flags, bool add, object requestor = null)
			{
				if ((flags & GlobalSymbolFlags.IsFavorite) == 0)
					return;
				if (add)
					favorites.Add(symbolID);
				else
					favorites.Remove(symbolID);
				SymbolFlagsChanged?.Invoke(this, new SymbolFlagsChangedEventArgs(symbolID, flags, add, requestor));
			}

			public string SelectedNodeID { get; set; }

			public event EventHandler<SymbolFlagsChangedEventArgs> SymbolFlagsChanged;

			public IFilterPersistenceManager GlobalFilters => this;

			public bool IsFilterEnabled(string filterName) => enabledFilters.Contains(filterName);

			public void SetFilterEnabled(string filterName, bool enabled)
			{
				if (enabled)
					enabledFilters.Add(filterName);
				else
					enabledFilters.Remove(filterName);
			}
		}

		readonly CppLanguageServiceObject languageService;
		readonly FavoritesPersistence persistence;
		IGlobalSymbolLookup lookup;
		CodeExplorerState state = CodeExplorerState.Hidden;
		bool hierarchical, showDetails, outdated = true;

		public CodeExplorerGlobalsView(CppLanguageServiceObject languageService, FavoriteSymbolList favorites)
		{
			this.languageService = languageService;
			persistence = new FavoritesPersistence(favorites);
		}

		/// <summary>The lookup shown, created when the view is first shown.</summary>
		public IGlobalSymbolLookup ActiveLookup => lookup;

		/// <summary>True while the explorer shows this view.</summary>
		public bool s1 => state == CodeExplorerState.Visible;

		/// <summary>Shows the symbols as a tree (true) or a flat list (false).</summary>
		public bool n1
		{
			get => hierarchical;
			set
			{
				hierarchical = value;
				if (lookup != null)
					lookup.HierarchicalView = value;
				OnPropertyChanged();
			}
		}

		/// <summary>A search over many files of a project started: its results change the symbols, so the list is read again.</summary>
		public void q2(string projectPath, SearchFlags flags)
		{
			outdated = true;
			OnPropertyChanged(nameof(OutdatedMessage));
			if (s1)
				Reload();
		}

		/// <summary>A change of the outline's navigation model: the caret's entity is selected when the settings follow the cursor.</summary>
		public void r(ChangeEventArgs e)
		{
			if (e is ChangeEventArgs.LocationEventArgs location && location.Entity?.Name != null && lookup?.ViewSettings?.FollowCursor == true)
				lookup.SelectItemByFQN(location.Entity.Name);
		}

		public string OutdatedMessage => outdated && lookup != null ? "The symbol list may be out of date" : null;

		/// <summary>The display settings are the lookup's.</summary>
		public IGlobalSymbolViewSettings ViewSettings => lookup?.ViewSettings;

		/// <summary>The lookup has one selected item: of several selected symbols, the first.</summary>
		public void OnMultipleItemsSelected(IGlobalSymbolItem[] items)
		{
			if (lookup != null && items != null && items.Length > 0)
				lookup.SelectedItem = items[0];
		}

		public void Reload()
		{
			if (lookup == null)
			{
				lookup = languageService.CreateGlobalSymbolLookup(persistence, hierarchical);
				lookup.PropertyChanged += OnLookupPropertyChanged;
				OnPropertyChanged(nameof(ActiveLookup));
			}
			else
				lookup.UpdateState();
			outdated = false;
			OnPropertyChanged(nameof(OutdatedMessage));
		}

		void OnLookupPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(IGlobalSymbolLookup.Status))
				OnPropertyChanged(nameof(Status));
			else if (e.PropertyName == nameof(IGlobalSymbolLookup.SelectedItem))
				OnPropertyChanged(nameof(SelectionFQN));
		}

		public bool IsEnabled => true;

		public CodeExplorerStatusMessage Status => lookup?.Status;

		/// <summary>The filter text is the lookup's; there is no filter bar object.</summary>
		public ICodeExplorerFilterController Filter => null;

		public bool ShowFavoritesOnly
		{
			get => persistence.IsFilterEnabled("FavoritesOnly");
			set
			{
				persistence.SetFilterEnabled("FavoritesOnly", value);
				lookup?.UpdateState();
				OnPropertyChanged();
			}
		}

		public bool ShowDetails
		{
			get => showDetails && CanShowDetails;
			set
			{
				showDetails = value;
				OnPropertyChanged();
			}
		}

		/// <summary>This view has no details pane.</summary>
		public bool CanShowDetails => false;

		public ICodeExplorerDetailsView Details => null;

		public IRefactorScriptRunner RefactorScriptRunner => null;

		public void PreviewMouseDown(MouseButtonEventArgs e)
		{
		}

		public string SelectionFQN
		{
			get => lookup?.SelectedItem?.FQN;
			set => lookup?.SelectItemByFQN(value);
		}

		public void OnStateChanged(CodeExplorerState newState)
		{
			state = newState;
			if (s1 && (lookup == null || outdated))
				Reload();
			OnPropertyChanged(nameof(s1));
		}

		public void Dispose()
		{
			if (lookup != null)
			{
				lookup.PropertyChanged -= OnLookupPropertyChanged;
				lookup.Dispose();
				lookup = null;
			}
		}
	}
}
