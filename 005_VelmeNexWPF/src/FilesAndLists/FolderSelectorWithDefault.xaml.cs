/*
 * Wraps a folder selector in a control with a default mode and a custom mode, switched by
 * CustomModeEnabled. Three visibility properties are computed from CustomModeEnabled and
 * IsReadOnly, and OnPropertyChanged raises INotifyPropertyChanged notices for them whenever either
 * dependency property changes. The button handler sets CustomModeEnabled to true, which swaps the
 * shown mode and hides the button. The other dependency properties store resource keys and path
 * flags that this class's methods do not read, and MapPath events reaching FolderSelector_MapPath
 * are re-raised with this control as sender.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace VelmeNex.WPF.FilesAndLists
{
    /// <summary>
    /// Interaction logic for FolderSelectorWithDefault.xaml
    /// </summary>
    public partial class FolderSelectorWithDefault : System.Windows.Controls.UserControl, INotifyPropertyChanged
    {
        public FolderSelectorWithDefault()
        {
            InitializeComponent();
        }

        /// <summary>
        /// These two are always opposites; CustomModeEnabled true gives Visible here and Collapsed
        /// on the next line.
        /// </summary>
        public Visibility CustomModeVisibility => CustomModeEnabled ? Visibility.Visible : Visibility.Collapsed;
        public Visibility DefaultModeVisibility => CustomModeEnabled ? Visibility.Collapsed : Visibility.Visible;
        /// <summary>
        /// Evaluated as (IsReadOnly || CustomModeEnabled) ? Collapsed : Visible, so the button
        /// appears only when the control is editable and still in default mode.
        /// </summary>
        public Visibility ButtonVisibility => IsReadOnly || CustomModeEnabled ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>
        /// Raised only from FolderSelector_MapPath.
        /// </summary>
        public event EventHandler<MapPathEventArgs> MapPath;

        public bool IsReadOnly
        {
            get => (bool)(GetValue(IsReadOnlyProperty));
            set => SetValue(IsReadOnlyProperty, value);
        }

        public static readonly DependencyProperty IsReadOnlyProperty =
            DependencyProperty.Register(nameof(IsReadOnly), typeof(bool), typeof(FolderSelectorWithDefault), new PropertyMetadata(false));

        /// <summary>
        /// Computed getters give bindings no change signal of their own, so each dependency
        /// property they read must be reported here; a mode change touches all three, a read-only
        /// change only the button.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == CustomModeEnabledProperty)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CustomModeVisibility)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DefaultModeVisibility)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ButtonVisibility)));
            }

            if (e.Property == IsReadOnlyProperty)
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ButtonVisibility)));
        }


        /// <summary>
        /// Defaults to the system control brush until a caller sets another.
        /// </summary>
        public static readonly DependencyProperty DefaultTextBoxBackgroundProperty = DependencyProperty.Register(
            nameof(DefaultTextBoxBackground), typeof(Brush), typeof(FolderSelectorWithDefault), new PropertyMetadata(SystemColors.ControlBrush));

        public static readonly DependencyProperty CustomModeEnabledProperty = DependencyProperty.Register(
            nameof(CustomModeEnabled), typeof(bool), typeof(FolderSelectorWithDefault), new PropertyMetadata(false));

        /// <summary>
        /// Two-way by default with a PropertyChanged trigger, so every edit is written to the bound
        /// source immediately.
        /// </summary>
        public static readonly DependencyProperty DefaultModeLabelProperty = DependencyProperty.Register(
            nameof(DefaultModeLabel), typeof(string), typeof(FolderSelectorWithDefault),
            new FrameworkPropertyMetadata(null)
                { BindsTwoWayByDefault = true, DefaultUpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged });

        /// <summary>
        /// Same binding defaults as DefaultModeLabel.
        /// </summary>
        public static readonly DependencyProperty EffectiveTextProperty = DependencyProperty.Register(
            nameof(EffectiveText), typeof(string), typeof(FolderSelectorWithDefault),
            new FrameworkPropertyMetadata(null)
                { BindsTwoWayByDefault = true, DefaultUpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged });

        /// <summary>
        /// Each key and flag here defaults to a ModelTransformerKeys value or a fixed constant.
        /// </summary>
        public static readonly DependencyProperty FSAccessorKeyProperty = DependencyProperty.Register(
            nameof(FSAccessorKey), typeof(string), typeof(FolderSelectorWithDefault), new PropertyMetadata(ModelTransformerKeys.DefaultFSAccessor));

        public static readonly DependencyProperty RequestRelativePathsProperty = DependencyProperty.Register(
            nameof(RequestRelativePaths), typeof(bool), typeof(FolderSelectorWithDefault), new PropertyMetadata(false));

        public static readonly DependencyProperty AllowedPathTransformationsProperty = DependencyProperty.Register(
            nameof(AllowedPathTransformations), typeof(AutoPathTransformationTypes), typeof(FolderSelectorWithDefault),
            new PropertyMetadata(AutoPathTransformationTypes.SubstituteVariables));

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


        public static readonly DependencyProperty PathTransformerKeyProperty = DependencyProperty.Register(nameof(PathTransformerKey),
            typeof(string), typeof(FolderSelectorWithDefault), new PropertyMetadata(ModelTransformerKeys.DefaultPathTransformer));

        public string PathTransformerKey
        {
            get => (string)(GetValue(PathTransformerKeyProperty));
            set => SetValue(PathTransformerKeyProperty, value);
        }

        public static readonly DependencyProperty PersistentDirectoryManagerKeyProperty = DependencyProperty.Register(nameof(PersistentDirectoryManagerKey),
            typeof(string), typeof(FolderSelectorWithDefault), new PropertyMetadata(ModelTransformerKeys.PersistentDirectoriesManager));

        public string PersistentDirectoryManagerKey
        {
            get => (string)(GetValue(PersistentDirectoryManagerKeyProperty));
            set => SetValue(PersistentDirectoryManagerKeyProperty, value);
        }

        /// <summary>
        /// Carries notices for the computed visibility properties only.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// A plain local set; in WPF this replaces a OneWay binding on CustomModeEnabled rather
        /// than flowing through it, and OnPropertyChanged then reports all three visibilities.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            CustomModeEnabled = true;
        }

        /// <summary>
        /// Forwards the same event arguments with this control as sender, so subscribers attach to
        /// the outer control.
        /// </summary>
        private void FolderSelector_MapPath(object sender, MapPathEventArgs e)
        {
            MapPath?.Invoke(this, e);
        }
    }
}
