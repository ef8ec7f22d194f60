/*
 * Edits a source-directory path mapping, which pairs local directories with GDB paths, through a
 * UserControl and its nested ControllerImpl view model. Changes to the Mapping,
 * MappingFromToolchain or context-provider dependency properties reload the controller through
 * ApplyMapping. User edits in the controller rebuild a mapping and validate it, then raise
 * MappingUpdated. The editor writes that mapping back into Mapping and raises SettingsChanged and
 * ErrorLineUpdated. A shared counter, _UpdateInProgress, breaks the loop: writing Mapping
 * re-enters ApplyMapping, which returns early while UpdateSource is still running.
 */
namespace VisualGDB.Common_GUI.WPF
{
	using System;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.Linq;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Input;
	using MeldeTia.Tools;
	using VelmeNex.WPF.Basics;
	using VelmeNex.WPF.FilesAndLists;

	public partial class PathMappingEditor : UserControl
	{
		public ControllerImpl Controller { get; }

		public PathMappingEditor()
		{
			// The controller is created and subscribed before InitializeComponent, so it already
			// exists when the XAML content is built.
			Controller = new ControllerImpl();
			Controller.MappingUpdated += Controller_MappingUpdated;
			InitializeComponent();
			// These resource references keep both properties tied to resources looked up from this
			// element. FSAccessorKey starts at its metadata default.
			SetResourceReference(ProjectContextProviderProperty, "DravidorProjectContextProvider");
			SetResourceReference(FSAccessorProperty, FSAccessorKey);
			Loaded += PathMappingEditor_Loaded;
		}

		private void PathMappingEditor_Loaded(object sender, RoutedEventArgs e)
		{
			// This derives from any inherited ListViewItem style instead of replacing it. It adds
			// only stretched content alignment, so item content fills the row width.
			Style baseStyle = listView.TryFindResource(typeof(ListViewItem)) as Style;
			Style itemStyle;
			if (baseStyle != null)
				itemStyle = new Style(typeof(ListViewItem), baseStyle);
			else
				itemStyle = new Style(typeof(ListViewItem));

			itemStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
			listView.Resources[typeof(ListViewItem)] = itemStyle;
		}

		private void Controller_MappingUpdated(VisualGDBProjectHelpers.SourceDirMapping mapping, string errors)
		{
			// This runs inside the controller's UpdateSource. The resulting Mapping change reaches
			// OnPropertyChanged, and ApplyMapping there stops at its guard, so the user's edit is
			// not reloaded over itself.
			BindingTarget.SetValueOrBind(this, MappingProperty, mapping, SetValueOptions.Current);
			SettingsChanged?.Invoke(this, EventArgs.Empty);
			ErrorLineUpdated?.Invoke(errors);
		}

		public event EventHandler SettingsChanged;

		public event Action<string> ErrorLineUpdated;

		public bool CanBrowseRemotePaths
		{
			get { return (bool)GetValue(CanBrowseRemotePathsProperty); }
			set { SetValue(CanBrowseRemotePathsProperty, value); }
		}

		public VisualGDBProjectHelpers.SourceDirMapping Mapping
		{
			get { return (VisualGDBProjectHelpers.SourceDirMapping)GetValue(MappingProperty); }
			set { SetValue(MappingProperty, value); }
		}

		public VisualGDBProjectHelpers.SourceDirMapping MappingFromToolchain
		{
			get { return (VisualGDBProjectHelpers.SourceDirMapping)GetValue(MappingFromToolchainProperty); }
			set { SetValue(MappingFromToolchainProperty, value); }
		}

		public string FSAccessorKey
		{
			get { return (string)GetValue(FSAccessorKeyProperty); }
			set { SetValue(FSAccessorKeyProperty, value); }
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			// Any of these changes reloads the controller. The context's CommandTransformer serves
			// as the variable manager used to expand entry paths. A failing cast or load is
			// reported through MessageDialogs instead of propagating.
			if (e.Property == MappingFromToolchainProperty || e.Property == MappingProperty || e.Property == ProjectContextProviderProperty)
			{
				try
				{
					var contextSource = GetValue(ProjectContextProviderProperty) as IProjectContextSource;
					var context = (ProjectContext4)contextSource?.GetMostRecentProjectContext();
					Controller.ApplyMapping(Mapping, MappingFromToolchain, context?.CommandTransformer);
				}
				catch (Exception ex)
				{
					MessageDialogs.HandleException(ex);
				}
			}
			else if (e.Property == FSAccessorKeyProperty)
			{
				// When the key changes, the FSAccessor resource reference is moved to the new key.
				SetResourceReference(FSAccessorProperty, FSAccessorKey);
			}
			else if (e.Property == FSAccessorProperty)
			{
				// Remote browsing is offered only when the resolved accessor is a
				// RemoteFSAccessor.
				CanBrowseRemotePaths = e.NewValue is RemoteFSAccessor;
			}
		}

		private void Add_Click(object sender, RoutedEventArgs e)
		{
			var newItem = Controller.AddNewItem();
			// The new entry is already selected and in edit mode, so scrolling brings its editor
			// into view.
			listView.ScrollIntoView(newItem);
		}

		private void Remove_Click(object sender, RoutedEventArgs e)
		{
			Controller.RemoveSelection();
		}

		private void Edit_Click(object sender, RoutedEventArgs e)
		{
			Controller.EditSelection();
		}

		private void OpenDoc_Click(object sender, RoutedEventArgs e)
		{
			HelpLauncher.OpenHelp(HelpLauncher.HelpTopic.PathMapping);
		}

		private void FileSelector_Loaded(object sender, RoutedEventArgs e)
		{
			if (sender is FrameworkElement element)
				element.Focus();
		}

		private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			// Enter ends editing of the entry by deselecting it. Marking the event handled stops
			// the key from going any further.
			if (e.Key == Key.Return)
			{
				if ((sender as FrameworkElement)?.DataContext is ControllerImpl.CustomPathEntry entry)
				{
					entry.SetSelected(false);
					e.Handled = true;
				}
			}
		}

		private void ListView_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			// Delete removes the selected entry only when a TextBox is not focused, so pressing
			// Delete while typing still edits the text.
			if (e.Key == Key.Delete && !(Keyboard.FocusedElement is TextBox))
				Controller.RemoveSelection();
		}

		private void ListView_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			// A double-click on any element whose DataContext is an entry puts that entry into
			// edit mode.
			if ((e.OriginalSource as FrameworkElement)?.DataContext is ControllerImpl.CustomPathEntry entry)
				entry.SetSelected(true);
		}

		private void FolderSelector_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			// Focus is set both here and in FolderSelector_Loaded: here when an already-loaded
			// selector becomes visible, there when it loads while visible.
			if (e.NewValue is bool isVisible && isVisible)
			{
				if (sender is FrameworkElement element)
					FocusTextBox(element);
			}
		}

		private void FolderSelector_Loaded(object sender, RoutedEventArgs e)
		{
			if (sender is FrameworkElement element && element.IsVisible)
				FocusTextBox(element);
		}

		private void FocusTextBox(FrameworkElement tb)
		{
			// A FolderSelector moves focus to its own text box. A plain TextBox has its text
			// selected first, so typing replaces it.
			if (tb is FolderSelector selector)
			{
				selector.FocusTextBox();
				return;
			}

			(tb as TextBox)?.SelectAll();
			tb.Focus();
		}

		public static readonly DependencyProperty CanBrowseRemotePathsProperty = DependencyProperty.Register("CanBrowseRemotePaths", typeof(bool), typeof(PathMappingEditor), new PropertyMetadata(false));
		public static readonly DependencyProperty MappingProperty = DependencyProperty.Register("Mapping", typeof(VisualGDBProjectHelpers.SourceDirMapping), typeof(PathMappingEditor), new PropertyMetadata(null));
		public static readonly DependencyProperty MappingFromToolchainProperty = DependencyProperty.Register("MappingFromToolchain", typeof(VisualGDBProjectHelpers.SourceDirMapping), typeof(PathMappingEditor), new PropertyMetadata(null));
		public static readonly DependencyProperty FSAccessorKeyProperty = DependencyProperty.Register("FSAccessorKey", typeof(string), typeof(PathMappingEditor), new PropertyMetadata(ModelTransformerKeys.DefaultFSAccessor));
		public static readonly DependencyProperty ProjectContextProviderProperty = DependencyProperty.Register("ProjectContextProvider", typeof(IProjectContextSource), typeof(PathMappingEditor), new PropertyMetadata(null));
		public static readonly DependencyProperty FSAccessorProperty = DependencyProperty.Register("FSAccessor", typeof(IFSAccessor), typeof(PathMappingEditor), new PropertyMetadata(null));

		/// <summary>
		/// Holds the editable state of one mapping: the path style, the two root directories with
		/// their toolchain defaults and override flags, and the directory entries. Every property
		/// change except SelectedItem publishes a rebuilt mapping.
		/// </summary>
		public class ControllerImpl : NotifyPropertyChangedImpl
		{
			private CustomPathEntry _SelectedItem;
			private bool _UseCustomPathStyle;
			private VisualGDBProjectHelpers.GDBPathStyle _PathStyle;
			private string _AbsolutePathRoot;
			private string _RelativePathRoot;
			private bool _AbsoluteRootIsOverridden;
			private string _AbsoluteRootDefault;
			private bool _RelativeRootIsOverridden;
			private string _RelativeRootDefault;
			/// <summary>
			/// This is a reentrancy counter shared by ApplyMapping and UpdateSource. While it is
			/// above zero, loading does not publish and publishing does not reload.
			/// </summary>
			private int _UpdateInProgress;
			private VariableManager _VarManager;

			public event Action<VisualGDBProjectHelpers.SourceDirMapping, string> MappingUpdated;

			private void OnEntryPropertyChanged(string name)
			{
				// Selection and editing flags are view state only, so they do not rebuild the
				// mapping.
				if (name != "IsSelected" && name != "IsEditing")
					UpdateSource();
			}

			public ObservableCollection<CustomPathEntry> Entries { get; } = new ObservableCollection<CustomPathEntry>();

			public ControllerImpl()
			{
				// Loading a null mapping sets an empty state with the Windows path style. The
				// collection handler is attached afterwards.
				ApplyMapping(null, null, null);
				Entries.CollectionChanged += (s, e) => UpdateSource();
			}

			public CustomPathEntry SelectedItem
			{
				get { return _SelectedItem; }
				set
				{
					// The previous entry is deselected before switching, which ends its editing.
					if (_SelectedItem == value)
						return;
					_SelectedItem?.SetSelected(false);
					_SelectedItem = value;
					OnPropertyChanged("SelectedItem");
				}
			}

			public bool UseCustomPathStyle
			{
				get { return _UseCustomPathStyle; }
				set
				{
					_UseCustomPathStyle = value;
					OnPropertyChanged("UseCustomPathStyle");
				}
			}

			public VisualGDBProjectHelpers.GDBPathStyle PathStyle
			{
				get { return _PathStyle; }
				set
				{
					_PathStyle = value;
					OnPropertyChanged("PathStyle");
				}
			}

			public string AbsolutePathRoot
			{
				get { return _AbsolutePathRoot; }
				set
				{
					_AbsolutePathRoot = value;
					OnPropertyChanged("AbsolutePathRoot");
				}
			}

			public string RelativePathRoot
			{
				get { return _RelativePathRoot; }
				set
				{
					_RelativePathRoot = value;
					OnPropertyChanged("RelativePathRoot");
				}
			}

			public bool AbsoluteRootIsOverridden
			{
				get { return _AbsoluteRootIsOverridden; }
				set
				{
					_AbsoluteRootIsOverridden = value;
					OnPropertyChanged("AbsoluteRootIsOverridden");
				}
			}

			public string AbsoluteRootDefault
			{
				get { return _AbsoluteRootDefault; }
				set
				{
					_AbsoluteRootDefault = value;
					OnPropertyChanged("AbsoluteRootDefault");
				}
			}

			public bool RelativeRootIsOverridden
			{
				get { return _RelativeRootIsOverridden; }
				set
				{
					_RelativeRootIsOverridden = value;
					OnPropertyChanged("RelativeRootIsOverridden");
				}
			}

			public string RelativeRootDefault
			{
				get { return _RelativeRootDefault; }
				set
				{
					_RelativeRootDefault = value;
					OnPropertyChanged("RelativeRootDefault");
				}
			}

			/// <summary>
			/// If there is no default, any value counts as an override. Otherwise an empty value
			/// falls back to the default. For example, with default "C:\a": "" and "C:\a" give
			/// false, and "C:\b" gives true.
			/// </summary>
			private static bool StringOverridesDefaultValue(string str, string defaultValue)
			{
				if (string.IsNullOrEmpty(defaultValue))
					return true;
				if (string.IsNullOrEmpty(str))
					return false;
				return str != defaultValue;
			}

			public void ApplyMapping(VisualGDBProjectHelpers.SourceDirMapping mapping, VisualGDBProjectHelpers.SourceDirMapping optionalMappingFromToolchain, VariableManager optionalVariableManager)
			{
				// The variable manager is stored before the guard, so even a call made while an
				// update is running refreshes what entries use for expansion.
				_VarManager = optionalVariableManager;
				if (_UpdateInProgress > 0)
					return;

				try
				{
					// The property setters below raise OnPropertyChanged, but UpdateSource returns
					// while the counter is raised, so loading never raises MappingUpdated.
					_UpdateInProgress++;
					if (mapping == null)
						mapping = new VisualGDBProjectHelpers.SourceDirMapping();

					string defaultAbsoluteRoot = optionalMappingFromToolchain?.LocalDirForAbsolutePaths;
					string defaultRelativeRoot = optionalMappingFromToolchain?.LocalDirForRelativePaths;

					AbsolutePathRoot = mapping.LocalDirForAbsolutePaths;
					AbsoluteRootDefault = defaultAbsoluteRoot;
					AbsoluteRootIsOverridden = StringOverridesDefaultValue(mapping.LocalDirForAbsolutePaths, defaultAbsoluteRoot);

					RelativePathRoot = mapping.LocalDirForRelativePaths;
					RelativeRootDefault = defaultRelativeRoot;
					RelativeRootIsOverridden = StringOverridesDefaultValue(mapping.LocalDirForRelativePaths, defaultRelativeRoot);

					// When the path style is Default, the custom style is switched off and the
					// toolchain's style is shown, or Windows if there is no toolchain mapping.
					if (mapping.PathStyle == VisualGDBProjectHelpers.GDBPathStyle.Default)
					{
						UseCustomPathStyle = false;
						PathStyle = optionalMappingFromToolchain != null ? optionalMappingFromToolchain.PathStyle : VisualGDBProjectHelpers.GDBPathStyle.Windows;
					}
					else
					{
						UseCustomPathStyle = true;
						PathStyle = mapping.PathStyle;
					}

					// Entries are rebuilt from scratch and null directories are skipped. The
					// resulting CollectionChanged events are also suppressed by the counter.
					Entries.Clear();
					foreach (var dir in mapping.Directories)
					{
						if (dir != null)
							Entries.Add(new CustomPathEntry(this, dir));
					}
				}
				finally
				{
					_UpdateInProgress--;
				}
			}

			protected override void OnPropertyChanged(string name)
			{
				base.OnPropertyChanged(name);
				if (name != "SelectedItem")
					UpdateSource();
			}

			private void UpdateSource()
			{
				if (_UpdateInProgress > 0)
					return;

				try
				{
					_UpdateInProgress++;
					MappingUpdated?.Invoke(BuildRawMapping(), CheckForErrorsAndReturnErrorSummary());
				}
				finally
				{
					_UpdateInProgress--;
				}
			}

			private string CheckForErrorsAndReturnErrorSummary()
			{
				// Local paths are grouped ignoring case, while GDB paths use the default
				// case-sensitive comparer. Null and empty paths fall into the same group.
				var entriesByLocalPath = new Dictionary<string, List<CustomPathEntry>>(StringComparer.InvariantCultureIgnoreCase);
				var entriesByRemotePath = new Dictionary<string, List<CustomPathEntry>>();

				foreach (var entry in Entries)
				{
					entriesByLocalPath.GetOrInsertNew(entry.RawLocalPath ?? "").Add(entry);
					entriesByRemotePath.GetOrInsertNew(entry.RawRemotePath ?? "").Add(entry);
				}

				var invalidEntries = new HashSet<CustomPathEntry>();

				foreach (var group in entriesByLocalPath)
				{
					string error = null;
					// An empty path takes precedence over a duplicate path. Every entry's error is
					// reassigned on each run, which clears errors that no longer apply. These
					// setters notify the owner, but UpdateSource is already running, so nothing
					// re-enters.
					if (group.Key == "")
						error = "Local path cannot be empty.";
					else if (group.Value.Count > 1)
						error = "Duplicate local path.";

					foreach (var entry in group.Value)
					{
						entry.LocalError = error;
						if (error != null)
							invalidEntries.Add(entry);
					}
				}

				foreach (var group in entriesByRemotePath)
				{
					string error = null;
					if (group.Key == "")
						error = "GDB path cannot be empty.";
					else if (group.Value.Count > 1)
						error = "Duplicate GDB path.";

					foreach (var entry in group.Value)
					{
						entry.RemoteError = error;
						if (error != null)
							invalidEntries.Add(entry);
					}
				}

				// The count is of distinct entries, so an entry with both a local and a GDB error
				// counts once. For example, entries (A,x), (a,y) and ("",z) have duplicate and
				// empty local paths, giving "3 invalid path mapping entries found".
				if (invalidEntries.Count == 0)
					return null;
				if (invalidEntries.Count == 1)
					return "1 invalid path mapping entry found";
				return string.Format("{0} invalid path mapping entries found", invalidEntries.Count);
			}

			private VisualGDBProjectHelpers.SourceDirMapping BuildRawMapping()
			{
				// If a root is not overridden it is stored as null, and if the style is not custom
				// it is stored as Default; both then defer to the toolchain. Directories are
				// sorted by GDB path length, shortest first, and the stable sort keeps list order
				// for equal lengths.
				return new VisualGDBProjectHelpers.SourceDirMapping
				{
					PathStyle = UseCustomPathStyle ? PathStyle : VisualGDBProjectHelpers.GDBPathStyle.Default,
					LocalDirForAbsolutePaths = AbsoluteRootIsOverridden ? AbsolutePathRoot : null,
					LocalDirForRelativePaths = RelativeRootIsOverridden ? RelativePathRoot : null,
					Directories = Entries.Select(e => e.ToRawEntry()).OrderBy(x => x.RemoteDir?.Length ?? 0).ToList(),
				};
			}

			internal CustomPathEntry AddNewItem()
			{
				// A null directory produces an editable User entry with empty paths. Adding it
				// publishes at once, so its empty paths show as errors immediately.
				var entry = new CustomPathEntry(this, null);
				Entries.Add(entry);
				SelectedItem = entry;
				entry?.SetSelected(true);
				return entry;
			}

			internal void RemoveSelection()
			{
				var entry = SelectedItem;
				// Only User-sourced entries can be removed; selecting any other entry does nothing
				// here.
				if (entry?.IsEditable == true)
					Entries.Remove(entry);
			}

			internal void EditSelection()
			{
				SelectedItem?.SetSelected(true);
			}

			public class CustomPathEntry : NotifyPropertyChangedImpl
			{
				private string _RawLocalPath;
				private string _RawRemotePath;
				private bool _IsSelected;
				private string _LocalError;
				private string _RemoteError;
				private ControllerImpl _Owner;

				/// <summary>
				/// Paths are expanded through the controller's current variable manager. The raw
				/// path is used when there is no manager or expansion yields null.
				/// </summary>
				public string ExpandedLocalPath => _VarMgr?.ExpandVariables(_RawLocalPath) ?? _RawLocalPath;

				public string ExpandedRemotePath => _VarMgr?.ExpandVariables(_RawRemotePath) ?? _RawRemotePath;

				public string RawLocalPath
				{
					get { return _RawLocalPath; }
					set
					{
						_RawLocalPath = value;
						OnPropertyChanged("RawLocalPath");
						OnPropertyChanged("ExpandedLocalPath");
					}
				}

				public string RawRemotePath
				{
					get { return _RawRemotePath; }
					set
					{
						_RawRemotePath = value;
						OnPropertyChanged("RawRemotePath");
						OnPropertyChanged("ExpandedRemotePath");
					}
				}

				public bool IsSelected
				{
					get { return _IsSelected; }
					set
					{
						_IsSelected = value;
						OnPropertyChanged("IsSelected");
						OnPropertyChanged("IsEditing");
					}
				}

				protected override void OnPropertyChanged(string name)
				{
					base.OnPropertyChanged(name);
					// Every entry change is forwarded to the owner, which rebuilds the mapping for
					// path edits but not for selection changes.
					_Owner.OnEntryPropertyChanged(name);
				}

				public Visibility ErrorPaddingVisibility
				{
					get
					{
						// Hidden keeps the error padding's layout space when either error is set,
						// and Collapsed removes it when there are none.
						if (LocalError == null && RemoteError == null)
							return Visibility.Collapsed;
						return Visibility.Hidden;
					}
				}

				public string LocalError
				{
					get { return _LocalError; }
					set
					{
						// Setting an unchanged value, including null to null, raises no
						// notifications and so triggers no rebuild.
						if (StringComparer.InvariantCulture.Compare(_LocalError, value) == 0)
							return;
						_LocalError = value;
						OnPropertyChanged("LocalError");
						OnPropertyChanged("ErrorPaddingVisibility");
					}
				}

				public string RemoteError
				{
					get { return _RemoteError; }
					set
					{
						if (StringComparer.InvariantCulture.Compare(_RemoteError, value) == 0)
							return;
						_RemoteError = value;
						OnPropertyChanged("RemoteError");
						OnPropertyChanged("ErrorPaddingVisibility");
					}
				}

				/// <summary>
				/// Only user entries ever report IsEditing, and only while selected.
				/// </summary>
				public bool IsEditing => IsEditable && IsSelected;

				public VisualGDBProjectHelpers.SourceDirMappingEntry.MappingSource Source { get; }

				private VariableManager _VarMgr => _Owner?._VarManager;

				public bool IsEditable => Source == VisualGDBProjectHelpers.SourceDirMappingEntry.MappingSource.User;

				public CustomPathEntry(ControllerImpl owner, VisualGDBProjectHelpers.SourceDirMappingEntry dir)
				{
					// The owner must be assigned first, because the path setters below notify it.
					// During ApplyMapping that notification is suppressed by the counter.
					_Owner = owner;
					RawLocalPath = dir?.LocalDir;
					RawRemotePath = dir?.RemoteDir;
					Source = dir != null ? dir.Source : VisualGDBProjectHelpers.SourceDirMappingEntry.MappingSource.User;
				}

				public VisualGDBProjectHelpers.SourceDirMappingEntry ToRawEntry()
				{
					// Null paths become empty strings in the raw entry, and the entry's Source is
					// copied across.
					return new VisualGDBProjectHelpers.SourceDirMappingEntry
					{
						LocalDir = RawLocalPath ?? "",
						RemoteDir = RawRemotePath ?? "",
						Source = Source,
					};
				}

				public override string ToString() => ToRawEntry().ToString();

				public void SetSelected(bool selected)
				{
					IsSelected = selected;
				}
			}
		}
	}
}
