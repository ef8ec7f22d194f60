/*
 * Wraps a file selector in a control with two modes, a default mode and a custom mode, switched by
 * CustomModeEnabled. Three read-only visibility properties are computed from CustomModeEnabled and
 * IsReadOnly. OnPropertyChanged turns changes to those two dependency properties into
 * INotifyPropertyChanged notices, so bindings to the computed values refresh. The button handler
 * moves the control into custom mode, which also collapses the button. The remaining dependency
 * properties hold resource keys and path flags that no method in this class reads, and MapPath
 * events arriving at FileSelector_MapPath are re-raised from this control.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace VelmeNex.WPF.FilesAndLists
{
    /// <summary>
    /// Interaction logic for FileSelectorWithDefault.xaml
    /// </summary>
    public partial class FileSelectorWithDefault : System.Windows.Controls.UserControl, INotifyPropertyChanged
    {
        public FileSelectorWithDefault()
        {
            InitializeComponent();
        }

        /// <summary>
        /// CustomModeVisibility and DefaultModeVisibility are always opposites, so exactly one
        /// mode's elements are shown; for example, CustomModeEnabled false gives Collapsed here and
        /// Visible on the next line.
        /// </summary>
        public Visibility CustomModeVisibility => CustomModeEnabled ? Visibility.Visible : Visibility.Collapsed;
        public Visibility DefaultModeVisibility => CustomModeEnabled ? Visibility.Collapsed : Visibility.Visible;
        /// <summary>
        /// The conditional operator binds looser than ||, so this reads (IsReadOnly ||
        /// CustomModeEnabled) ? Collapsed : Visible; the button shows only in default mode on an
        /// editable control, e.g. IsReadOnly true with CustomModeEnabled false still collapses it.
        /// </summary>
        public Visibility ButtonVisibility => IsReadOnly || CustomModeEnabled ? Visibility.Collapsed : Visibility.Visible;


        /// <summary>
        /// Raised only from FileSelector_MapPath, with this control as sender instead of the inner
        /// selector.
        /// </summary>
        public event EventHandler<MapPathEventArgs> MapPath;

        /// <summary>
        /// Within this class IsReadOnly feeds only ButtonVisibility, and OnPropertyChanged reports
        /// that property again whenever it changes.
        /// </summary>
        public bool IsReadOnly
        {
            get => (bool)(GetValue(IsReadOnlyProperty));
            set => SetValue(IsReadOnlyProperty, value);
        }

        public static readonly DependencyProperty IsReadOnlyProperty =
            DependencyProperty.Register(nameof(IsReadOnly), typeof(bool), typeof(FileSelectorWithDefault), new PropertyMetadata(false));

        public string InitialDirectory
        {
            get => (string)GetValue(InitialDirectoryProperty);
            set => SetValue(InitialDirectoryProperty, value);
        }

        /// <summary>
        /// The visibility properties are plain computed getters, not dependency properties, so
        /// bindings to them only re-read when PropertyChanged names them; a new computed property
        /// that depends on another dependency property needs its own notice added here.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            // A mode change affects all three computed properties, so each is reported.
            if (e.Property == CustomModeEnabledProperty)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CustomModeVisibility)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DefaultModeVisibility)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ButtonVisibility)));
            }

            if (e.Property == IsReadOnlyProperty)
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ButtonVisibility)));
        }


        public static readonly DependencyProperty InitialDirectoryProperty = DependencyProperty.Register(
            nameof(InitialDirectory), typeof(string), typeof(FileSelectorWithDefault), new PropertyMetadata(null));


        /// <summary>
        /// Default is the system control brush, used until a caller supplies another.
        /// </summary>
        public static readonly DependencyProperty DefaultTextBoxBackgroundProperty = DependencyProperty.Register(
            nameof(DefaultTextBoxBackground), typeof(Brush), typeof(FileSelectorWithDefault), new PropertyMetadata(SystemColors.ControlBrush));

        public static readonly DependencyProperty CustomModeEnabledProperty = DependencyProperty.Register(
            nameof(CustomModeEnabled), typeof(bool), typeof(FileSelectorWithDefault), new PropertyMetadata(false));

        /// <summary>
        /// Two-way by default with a PropertyChanged trigger, so a binding pushes every edit to its
        /// source immediately rather than when focus leaves.
        /// </summary>
        public static readonly DependencyProperty DefaultModeLabelProperty = DependencyProperty.Register(
            nameof(DefaultModeLabel), typeof(string), typeof(FileSelectorWithDefault),
            new FrameworkPropertyMetadata(null)
                { BindsTwoWayByDefault = true, DefaultUpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged });

        /// <summary>
        /// Same binding defaults as DefaultModeLabel, so edits reach the bound source on each
        /// change.
        /// </summary>
        public static readonly DependencyProperty EffectiveTextProperty = DependencyProperty.Register(
            nameof(EffectiveText), typeof(string), typeof(FileSelectorWithDefault),
            new FrameworkPropertyMetadata(null)
                { BindsTwoWayByDefault = true, DefaultUpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged });

        /// <summary>
        /// Each key below defaults to a ModelTransformerKeys value; these properties only store the
        /// keys.
        /// </summary>
        public static readonly DependencyProperty FSAccessorKeyProperty = DependencyProperty.Register(
            nameof(FSAccessorKey), typeof(string), typeof(FileSelectorWithDefault), new PropertyMetadata(ModelTransformerKeys.DefaultFSAccessor));

        public static readonly DependencyProperty RequestRelativePathsProperty = DependencyProperty.Register(
            nameof(RequestRelativePaths), typeof(bool), typeof(FileSelectorWithDefault), new PropertyMetadata(false));

        public static readonly DependencyProperty AllowedPathTransformationsProperty = DependencyProperty.Register(
            nameof(AllowedPathTransformations), typeof(AutoPathTransformationTypes), typeof(FileSelectorWithDefault),
            new PropertyMetadata(AutoPathTransformationTypes.SubstituteVariables));

        public static readonly DependencyProperty PathTransformerKeyProperty = DependencyProperty.Register(nameof(PathTransformerKey),
            typeof(string), typeof(FileSelectorWithDefault), new PropertyMetadata(ModelTransformerKeys.DefaultPathTransformer));

        public static readonly DependencyProperty PersistentDirectoryManagerKeyProperty = DependencyProperty.Register(nameof(PersistentDirectoryManagerKey),
            typeof(string), typeof(FileSelectorWithDefault), new PropertyMetadata(ModelTransformerKeys.PersistentDirectoriesManager));

        public Brush DefaultTextBoxBackground
        {
            get => (Brush)(GetValue(DefaultTextBoxBackgroundProperty));
            set => SetValue(DefaultTextBoxBackgroundProperty, value);
        }

        public bool CustomModeEnabled
        {
            get => (bool)(GetValue(CustomModeEnabledProperty));
            set => SetValue(CustomModeEnabledProperty, value);
        }

        public string DefaultModeLabel
        {
            get => (string)GetValue(DefaultModeLabelProperty);
            set => SetValue(DefaultModeLabelProperty, value);
        }

        public string EffectiveText
        {
            get => (string)GetValue(EffectiveTextProperty);
            set => SetValue(EffectiveTextProperty, value);
        }

        public string FSAccessorKey
        {
            get => (string)GetValue(FSAccessorKeyProperty);
            set => SetValue(FSAccessorKeyProperty, value);
        }

        public bool RequestRelativePaths
        {
            get => (bool)(GetValue(RequestRelativePathsProperty));
            set => SetValue(RequestRelativePathsProperty, value);
        }

        public AutoPathTransformationTypes AllowedPathTransformations
        {
            get => (AutoPathTransformationTypes)(GetValue(AllowedPathTransformationsProperty));
            set => SetValue(AllowedPathTransformationsProperty, value);
        }

        public string PathTransformerKey
        {
            get => (string)(GetValue(PathTransformerKeyProperty));
            set => SetValue(PathTransformerKeyProperty, value);
        }

        public string PersistentDirectoryManagerKey
        {
            get => (string)(GetValue(PersistentDirectoryManagerKeyProperty));
            set => SetValue(PersistentDirectoryManagerKeyProperty, value);
        }

        /// <summary>
        /// Carries notices for the computed visibility properties only; dependency properties
        /// report through their own mechanism.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Once CustomModeEnabled becomes true, OnPropertyChanged reports all three visibilities,
        /// which swaps the shown mode and collapses this button.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Sets the value through BindingTarget as the current value so the switch to
            // custom mode is applied through the binding path.
            BindingTarget.SetValueOrBind(this, CustomModeEnabledProperty, true, SetValueOptions.Current);
        }

        /// <summary>
        /// Relays the event so subscribers attach to this control rather than to the selector
        /// inside it.
        /// </summary>
        private void FileSelector_MapPath(object sender, MapPathEventArgs e)
        {
            MapPath?.Invoke(this, e);
        }
    }
}
