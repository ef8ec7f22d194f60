using System;
using System.Windows.Input;
using VelmeNex.WPF.Basics;
using VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer;

namespace CppLanguageService.CodeExplorer
{
	/// <summary>
	/// The outline mode of the code explorer: follows the navigation model of the active source file
	/// (set with SetSymbolContext), shows the entity at the caret as its selection and passes every
	/// change of the model on through h.
	/// </summary>
	internal class CodeExplorerOutlineView : NotifyPropertyChangedImpl, ICodeExplorerWindow
	{
		readonly CppLanguageServiceObject languageService;
		readonly FavoriteSymbolList favorites;
		NavigationBarManager context;
		CodeExplorerState state = CodeExplorerState.Hidden;
		string selectionFQN;
		CodeExplorerStatusMessage status;
		bool showFavoritesOnly, showDetails;

		/// <summary>Raised for each change of the followed navigation model.</summary>
		public event EventHandler<ChangeEventArgs> h;

		public CodeExplorerOutlineView(CppLanguageServiceObject languageService, SourceFileSession session, FavoriteSymbolList favorites)
		{
			this.languageService = languageService;
			this.favorites = favorites;
			UpdateStatus();
		}

		/// <summary>Follows the navigation model of another source file (null: none).</summary>
		public void SetSymbolContext(NavigationBarManager navigationBar)
		{
			if (context == navigationBar)
				return;
			if (context != null)
				context.Refreshed -= OnContextRefreshed;
			context = navigationBar;
			if (context != null)
				context.Refreshed += OnContextRefreshed;
			SelectionFQN = null;
			UpdateStatus();
			OnPropertyChanged(nameof(IsEnabled));
		}

		void OnContextRefreshed(object sender, ChangeEventArgs e)
		{
			if (e is ChangeEventArgs.LocationEventArgs location)
				SetSelection(location.Entity?.Name);
			else if (e is ChangeEventArgs.DisposedEventArgs && sender == context)
				SetSymbolContext(null);
			h?.Invoke(this, e);
		}

		void SetSelection(string fqn)
		{
			if (selectionFQN == fqn)
				return;
			selectionFQN = fqn;
			OnPropertyChanged(nameof(SelectionFQN));
		}

		void UpdateStatus()
		{
			Status = context == null ? new CodeExplorerStatusMessage("No C/C++ source file is active") : null;
		}

		public bool IsEnabled => context != null;

		public CodeExplorerStatusMessage Status
		{
			get => status;
			private set
			{
				status = value;
				OnPropertyChanged();
			}
		}

		/// <summary>The outline has no filter bar.</summary>
		public ICodeExplorerFilterController Filter => null;

		public bool ShowFavoritesOnly
		{
			get => showFavoritesOnly;
			set
			{
				showFavoritesOnly = value;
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

		/// <summary>The outline has no details pane.</summary>
		public bool CanShowDetails => false;

		public ICodeExplorerDetailsView Details => null;

		public IRefactorScriptRunner RefactorScriptRunner => null;

		public void PreviewMouseDown(MouseButtonEventArgs e)
		{
		}

		/// <summary>The qualified name of the entity at the caret; setting it selects that entity.</summary>
		public string SelectionFQN
		{
			get => selectionFQN;
			set => SetSelection(value);
		}

		/// <summary>True while the explorer shows this view.</summary>
		public bool IsVisible => state == CodeExplorerState.Visible;

		public void OnStateChanged(CodeExplorerState newState)
		{
			state = newState;
			OnPropertyChanged(nameof(IsVisible));
		}

		public void Dispose()
		{
			SetSymbolContext(null);
			h = null;
		}
	}
}
