/*
 * Shows a folder path as editable text and fills it from a folder browse dialog. On a button click
 * it resolves a file-system accessor and a path transformer from resources by key. It maps the
 * current text into browse form through the transformer and then MapPath subscribers, falling back
 * to a remembered default directory when the text is empty. The chosen folder is saved as the new
 * default, mapped back the other way and written to Text, which binds two-way. The browse sequence
 * swallows exceptions, so a failure before the final assignment leaves Text as it was.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace VelmeNex.WPF.FilesAndLists
{
    /// <summary>
    /// Interaction logic for FolderSelector.xaml
    /// </summary>
    public partial class FolderSelector : UserControl
    {
        /// <summary>
        /// A plain property, not a dependency property, so XAML can set it as a literal but not
        /// bind it; it becomes the dialog title.
        /// </summary>
        public string BrowseDialogTitle { get; set; } = "Browse";

        public FolderSelector()
        {
            InitializeComponent();
        }

        public string Text
        {
            get => (string)(GetValue(TextProperty));
            set => SetValue(TextProperty, value);
        }

        /// <summary>
        /// Handlers attach straight to the inner text box, so the sender they receive is that
        /// TextBox, not this control.
        /// </summary>
        public event TextChangedEventHandler TextChanged
        {
            add => this.txt.TextChanged += value;
            remove => this.txt.TextChanged -= value;
        }


        /// <summary>
        /// Two-way by default with a PropertyChanged trigger, so each edit reaches the bound source
        /// at once.
        /// </summary>
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
            nameof(Text), typeof(string), typeof(FolderSelector),
            new FrameworkPropertyMetadata(null)
                { BindsTwoWayByDefault = true, DefaultUpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged });

        public static readonly DependencyProperty FSAccessorKeyProperty = DependencyProperty.Register(
            nameof(FSAccessorKey), typeof(string), typeof(FolderSelector), new PropertyMetadata(ModelTransformerKeys.DefaultFSAccessor));

        public string FSAccessorKey
        {
            get => (string)(GetValue(FSAccessorKeyProperty));
            set => SetValue(FSAccessorKeyProperty, value);
        }

        /// <summary>
        /// Passed through unchanged to the transformer and MapPath handlers in both directions; as
        /// a plain property it cannot be a binding target.
        /// </summary>
        public string RelatedVariableNames { get; set; }

        public static readonly DependencyProperty RequestRelativePathsProperty = DependencyProperty.Register(
            nameof(RequestRelativePaths), typeof(bool), typeof(FolderSelector), new PropertyMetadata(false));

        public bool RequestRelativePaths
        {
            get => (bool)(GetValue(RequestRelativePathsProperty));
            set => SetValue(RequestRelativePathsProperty, value);
        }

        public static readonly DependencyProperty AllowedPathTransformationsProperty = DependencyProperty.Register(
            nameof(AllowedPathTransformations), typeof(AutoPathTransformationTypes), typeof(FolderSelector),
            new PropertyMetadata(AutoPathTransformationTypes.SubstituteVariables));

        public AutoPathTransformationTypes AllowedPathTransformations
        {
            get => (AutoPathTransformationTypes)(GetValue(AllowedPathTransformationsProperty));
            set => SetValue(AllowedPathTransformationsProperty, value);
        }

        public static readonly DependencyProperty PathTransformerKeyProperty = DependencyProperty.Register(nameof(PathTransformerKey),
            typeof(string), typeof(FolderSelector), new PropertyMetadata(ModelTransformerKeys.DefaultPathTransformer));

        public string PathTransformerKey
        {
            get => (string)(GetValue(PathTransformerKeyProperty));
            set => SetValue(PathTransformerKeyProperty, value);
        }

        public static readonly DependencyProperty PersistentDirectoryManagerKeyProperty = DependencyProperty.Register(nameof(PersistentDirectoryManagerKey),
            typeof(string), typeof(FolderSelector), new PropertyMetadata(ModelTransformerKeys.PersistentDirectoriesManager));

        public string PersistentDirectoryManagerKey
        {
            get => (string)(GetValue(PersistentDirectoryManagerKeyProperty));
            set => SetValue(PersistentDirectoryManagerKeyProperty, value);
        }

        /// <summary>
        /// Both directions build on one MapPathEventArgs: Path first holds the text box value, then
        /// the dialog result, and Direction says which way the transformer and handlers should map
        /// it.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            IFSAccessor fsAccessor = null;
            IPathTransformer transformer = null;
            try
            {
                var v = FSAccessorKey;
                // Skips the lookup when no key is set; a missing or differently typed resource
                // also leaves fsAccessor null through the as cast.
                if (v != null)
                    fsAccessor = TryFindResource(v) as IFSAccessor;
            }
            catch
            {
            }

            try
            {
                // A failed or absent transformer just leaves transformer null, and the
                // null-conditional calls below then skip transformation.
                transformer = TryFindResource(PathTransformerKey) as IPathTransformer;
            }
            catch
            {
            }

            // Guarantees a non-null accessor for the BrowseFolder call below.
            if (fsAccessor == null)
                fsAccessor = LocalFSAccessor.Instance;

            try
            {
                var direction = new MapPathEventArgs()
                {
                    Direction = PathMapDirection.TextBoxToBrowse,
                    Path = Text,
                    RelatedVariableNames = RelatedVariableNames,
                    UseRelativePath = RequestRelativePaths,
                    AllowedTransformations = AllowedPathTransformations,
                    TargetMachineAccessor = fsAccessor
                };

                // Mapping runs only when there is text; for example, Text "" leaves Path "", so
                // the default directory lookup below supplies the starting folder.
                if (!string.IsNullOrEmpty(direction.Path))
                {
                    transformer?.MapPath(direction);
                    MapPath?.Invoke(this, direction);
                }

                var initialBrowsePath = direction.Path;
                if (string.IsNullOrEmpty(initialBrowsePath))
                {
                    try
                    {
                        // A missing manager or a lookup failure leaves the dialog with a null or
                        // empty initial value.
                        initialBrowsePath = (TryFindResource(PersistentDirectoryManagerKey) as IPersistentDirectoriesManager)?.TryGetDefaultDirectory(this);
                    }
                    catch
                    {
                    }
                }

                // Reuses Path to hold the dialog's result, replacing the mapped starting path.
                direction.Path = fsAccessor.BrowseFolder(
                    new FolderBrowseRequest()
                    {
                        Title = BrowseDialogTitle, InitialValue = initialBrowsePath, ShowNewFolderButton = ShowNewFolderButton
                    });

                // Only a non-empty choice is remembered as the default for this control.
                if (!string.IsNullOrEmpty(direction.Path))
                {
                    (TryFindResource(PersistentDirectoryManagerKey) as IPersistentDirectoriesManager)?.SetDefaultDirectory(this, direction.Path);
                }

                // A null result ends here with Text unchanged, while an empty string still passes
                // this check, is mapped back and is written to Text.
                if (direction.Path != null)
                {
                    // Switching the direction before mapping lets the transformer and handlers
                    // reverse the earlier conversion into text box form.
                    direction.Direction = PathMapDirection.BrowseToTextBox;
                    transformer?.MapPath(direction);
                    MapPath?.Invoke(this, direction);
                    // Assigning Text last means an exception in any earlier step leaves the box
                    // untouched.
                    Text = direction.Path;
                }
            }
            catch
            {
            }
        }


        /// <summary>
        /// Copied into the FolderBrowseRequest on each browse.
        /// </summary>
        public static readonly DependencyProperty ShowNewFolderButtonProperty =
            DependencyProperty.Register(nameof(ShowNewFolderButton), typeof(bool), typeof(FolderSelector), new PropertyMetadata(false));

        public bool ShowNewFolderButton
        {
            get => (bool)GetValue(ShowNewFolderButtonProperty);
            set => SetValue(ShowNewFolderButtonProperty, value);
        }


        public static readonly DependencyProperty InitialDirectoryProperty = DependencyProperty.Register(
            nameof(InitialDirectory), typeof(string), typeof(FolderSelector), new PropertyMetadata(null));

        public string InitialDirectory
        {
            get => (string)GetValue(InitialDirectoryProperty);
            set => SetValue(InitialDirectoryProperty, value);
        }

        public FileDialogType BrowseDialogType { get; set; }

        public event EventHandler<MapPathEventArgs> MapPath;

        /// <summary>
        /// Selecting first and then focusing leaves the whole path highlighted, so typing replaces
        /// it.
        /// </summary>
        public void FocusTextBox()
        {
            txt.SelectAll();
            txt.Focus();
        }

        private void txt_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The type pattern skips the call when the sender is not a TextBox; otherwise the box
            // and event go to FileSelector.TrimSpaces.
            if (sender is TextBox tx)
                FileSelector.TrimSpaces(tx, e);
        }
    }
}
