/*
 * A path box with a browse button. A click resolves a file-system accessor, a path transformer and
 * a directory manager as resources by key, maps the current text into a browse path, shows the
 * accessor's file dialog, and maps the chosen file back into Text. Mapping runs in two passes
 * through one MapPathEventArgs, first TextBoxToBrowse and then BrowseToTextBox, each through the
 * transformer and then the MapPath event. The folder of each chosen file is stored as the default
 * directory for later browses. Typed or pasted text has surrounding spaces trimmed.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace VelmeNex.WPF.FilesAndLists
{
	/// <summary>
	/// Interaction logic for FileSelector.xaml
	/// </summary>
	public partial class FileSelector : UserControl
	{
		/// <summary>
		/// Binds two-way by default and updates the source on every change, so a chosen file
		/// reaches the bound property as soon as Text is set.
		/// </summary>
		public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(FileSelector), new FrameworkPropertyMetadata(null) { BindsTwoWayByDefault = true, DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
		public static readonly DependencyProperty AllowedPathTransformationsProperty = DependencyProperty.Register("AllowedPathTransformations", typeof(AutoPathTransformationTypes), typeof(FileSelector), new PropertyMetadata(AutoPathTransformationTypes.SubstituteVariables));
		public static readonly DependencyProperty FSAccessorKeyProperty = DependencyProperty.Register("FSAccessorKey", typeof(string), typeof(FileSelector), new PropertyMetadata(ModelTransformerKeys.DefaultFSAccessor));
		public static readonly DependencyProperty PersistentDirectoryManagerKeyProperty = DependencyProperty.Register("PersistentDirectoryManagerKey", typeof(string), typeof(FileSelector), new PropertyMetadata(ModelTransformerKeys.PersistentDirectoriesManager));
		public static readonly DependencyProperty PathTransformerKeyProperty = DependencyProperty.Register("PathTransformerKey", typeof(string), typeof(FileSelector), new PropertyMetadata(ModelTransformerKeys.DefaultPathTransformer));
		public static readonly DependencyProperty RequestRelativePathsProperty = DependencyProperty.Register("RequestRelativePaths", typeof(bool), typeof(FileSelector), new PropertyMetadata(false));

		public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
		public AutoPathTransformationTypes AllowedPathTransformations { get => (AutoPathTransformationTypes)GetValue(AllowedPathTransformationsProperty); set => SetValue(AllowedPathTransformationsProperty, value); }
		public string FSAccessorKey { get => (string)GetValue(FSAccessorKeyProperty); set => SetValue(FSAccessorKeyProperty, value); }
		public string PersistentDirectoryManagerKey { get => (string)GetValue(PersistentDirectoryManagerKeyProperty); set => SetValue(PersistentDirectoryManagerKeyProperty, value); }
		public string PathTransformerKey { get => (string)GetValue(PathTransformerKeyProperty); set => SetValue(PathTransformerKeyProperty, value); }
		public bool RequestRelativePaths { get => (bool)GetValue(RequestRelativePathsProperty); set => SetValue(RequestRelativePathsProperty, value); }
		public string BrowseDialogTitle { get; set; } = "Browse";
		public event EventHandler<FilterRemoteFSAccessorArgs> FilterRemoteFSAccessor;
		public string RelatedVariableNames { get; set; }

		public FileSelector()
		{
			InitializeComponent();
		}

		private void Button_Click(object sender, RoutedEventArgs e)
		{
			IFSAccessor accessor = null;
			IPathTransformer transformer = null;

			try
			{
				accessor = this.TryFindResource(FSAccessorKey) as IFSAccessor;
			}
			catch { }

			// Runs before the fallback to LocalFSAccessor, so handlers see null when no resource
			// was found, and setting Accessor to null also selects the local accessor.
			if (FilterRemoteFSAccessor != null)
			{
				var req = new FilterRemoteFSAccessorArgs { Accessor = accessor };
				FilterRemoteFSAccessor(this, req);
				accessor = req.Accessor;
			}
			try
			{
				transformer = this.TryFindResource(PathTransformerKey) as IPathTransformer;
			}
			catch { }
			if (accessor == null)
				accessor = LocalFSAccessor.Instance;

			try
			{
				var evt = new MapPathEventArgs
				{
					Direction = PathMapDirection.TextBoxToBrowse,
					Path = Text,
					RelatedVariableNames = RelatedVariableNames,
					TargetMachineAccessor = accessor,
					UseRelativePath = RequestRelativePaths,
					AllowedTransformations = AllowedPathTransformations
				};

				// An empty box skips the first mapping pass, so the dialog opens with no initial
				// file name.
				if (!string.IsNullOrEmpty(evt.Path))
				{
					if (transformer != null)
						transformer.MapPath(evt);
					MapPath?.Invoke(this, evt);
				}

				// An explicit InitialDirectory wins; otherwise the directory manager's stored
				// default for this control is asked, and a missing manager leaves it null.
				var initialDir = InitialDirectory;
				if (string.IsNullOrEmpty(initialDir))
				{
					try
					{
						initialDir = (this.TryFindResource(PersistentDirectoryManagerKey) as IPersistentDirectoriesManager)?.TryGetDefaultDirectory(this);
					}
					catch { }
				}

				// The dialog result overwrites evt.Path; a null result, which LocalFSAccessor
				// returns when the dialog is not confirmed, leaves Text unchanged.
				evt.Path = accessor.BrowseFile(new FileBrowseRequest
				{
					Filter = Filter,
					Title = BrowseDialogTitle,
					InitialDir = initialDir,
					InitialValue = evt.Path,
					Type = BrowseDialogType
				});

				if (evt.Path != null)
				{
					// The folder part up to the last slash of either kind becomes the stored
					// default; for C:\data\a.txt that is C:\data, while a bare name with no slash
					// stores nothing.
					int lastSlash = evt.Path.LastIndexOfAny(new[] { '/', '\\' });
					if (lastSlash != -1)
					{
						try
						{
							(this.TryFindResource(PersistentDirectoryManagerKey) as IPersistentDirectoriesManager)?.SetDefaultDirectory(this, evt.Path.Substring(0, lastSlash));
						}
						catch { }
					}

					// Reusing evt keeps RelatedVariableNames, the accessor and the options from
					// the first pass; only Direction and Path differ.
					evt.Direction = PathMapDirection.BrowseToTextBox;
					if (transformer != null)
						transformer.MapPath(evt);
					MapPath?.Invoke(this, evt);
					Text = evt.Path;
				}
			}
			catch
			{
			}
		}

		public string Filter { get => (string)GetValue(FilterProperty); set => SetValue(FilterProperty, value); }
		public static readonly DependencyProperty FilterProperty = DependencyProperty.Register("Filter", typeof(string), typeof(FileSelector), new PropertyMetadata("All Files|*.*"));
		public static readonly DependencyProperty InitialDirectoryProperty = DependencyProperty.Register("InitialDirectory", typeof(string), typeof(FileSelector), new PropertyMetadata(null));
		public string InitialDirectory { get => (string)GetValue(InitialDirectoryProperty); set => SetValue(InitialDirectoryProperty, value); }
		public FileDialogType BrowseDialogType { get; set; }

		public event EventHandler<MapPathEventArgs> MapPath;

		/// <summary>
		/// Shared by every FileSelector through the static TrimSpaces, so while one box is being
		/// trimmed the TextChanged raised by that rewrite does not trim again.
		/// </summary>
		static int _SpaceTrimInProgress;

		private void txt_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (sender is TextBox tb)
				TrimSpaces(tb, e);
		}

		/// <summary>
		/// Only a single change that inserts more than one character at offset 0, such as a paste
		/// into an empty box, triggers trimming; typing one character never does, so spaces can
		/// still be typed. Pasting " a.txt " leaves "a.txt" with the caret at the end.
		/// </summary>
		public static void TrimSpaces(TextBox tb, TextChangedEventArgs e)
		{
			if (e != null && e.Changes?.Count == 1 && _SpaceTrimInProgress == 0)
			{
				try
				{
					_SpaceTrimInProgress++;
					var change = e.Changes.First();
					if (change.AddedLength > 1 && change.Offset == 0)
					{
						var newText = tb.Text.Trim();
						if (newText != tb.Text)
						{
							BindingTarget.SetValueOrBind(tb, TextBox.TextProperty, newText, SetValueOptions.Current);
							tb.SelectionStart = tb.Text.Length;
						}
					}
				}
				finally
				{
					_SpaceTrimInProgress--;
				}
			}
		}
	}

	/// <summary>
	/// Carries the accessor in and out of FilterRemoteFSAccessor; the value left in Accessor after
	/// the handlers run is the one used.
	/// </summary>
	public class FilterRemoteFSAccessorArgs : EventArgs
	{
		public IFSAccessor Accessor;
	}
}
