/*
 * A WPF control that edits the values of a PropertyList, keeping them in a string dictionary.
 * Setting PropertyList or Dictionary builds a new Controller that wraps every group and entry, and
 * binds the "groups" items control to that controller's FilteredGroups. Edits go from a row
 * wrapper through Controller.SetPropertyValue, which stores the value under a key made from the
 * group and entry IDs and then raises the editor's PropertyChanged event. Changing Filter
 * refilters the current controller. Size-changed handlers keep ContentHeight and the vertical
 * scrollbar in step with the height of the content.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Globalization;
using BSPEngine;
using MeldeTia.Tools;
using VelmeNex.WPF.Basics;

namespace VisualGDB.Common_GUI.WPF
{
    /// <summary>
    /// Interaction logic for PropertyListEditor.xaml
    /// </summary>
    public partial class PropertyListEditor : UserControl
    {
        /// <summary>
        /// Built by the latest RebuildContext. It stays null until PropertyList or Dictionary is
        /// first set, so Filter changes made before then do nothing. A new controller starts
        /// unfiltered even if Filter already holds text.
        /// </summary>
        private Controller _Controller;

        public PropertyListEditor()
        {
            InitializeComponent();
        }

        #region Filter
        /// <summary>
        /// No change callback here; Filter changes are handled in the OnPropertyChanged override.
        /// </summary>
        public static readonly DependencyProperty FilterProperty = DependencyProperty.Register("Filter", typeof(string), typeof(PropertyListEditor),
            new PropertyMetadata((PropertyChangedCallback)null));

        public string Filter
        {
            get { return (string)GetValue(FilterProperty); }
            set { SetValue(FilterProperty, value); }
        }
        #endregion

        #region GroupBorderThickness
        public static readonly DependencyProperty GroupBorderThicknessProperty = DependencyProperty.Register("GroupBorderThickness", typeof(double), typeof(PropertyListEditor),
            new PropertyMetadata(0.5));

        public double GroupBorderThickness
        {
            get { return (double)GetValue(GroupBorderThicknessProperty); }
            set { SetValue(GroupBorderThicknessProperty, value); }
        }
        #endregion
        #region PropertyList
        /// <summary>
        /// Each change runs RebuildContext, which discards all wrappers and the groups' expanded
        /// state.
        /// </summary>
        public static readonly DependencyProperty PropertyListProperty = DependencyProperty.Register("PropertyList", typeof(PropertyList), typeof(PropertyListEditor),
            new PropertyMetadata(RebuildContext));

        public PropertyList PropertyList
        {
            get { return (PropertyList)GetValue(PropertyListProperty); }
            set { SetValue(PropertyListProperty, value); }
        }
        #endregion
        #region Dictionary
        /// <summary>
        /// Edits write straight into this dictionary instance. Only replacing the reference
        /// triggers a rebuild; changing the dictionary in place refreshes nothing.
        /// </summary>
        public static readonly DependencyProperty DictionaryProperty = DependencyProperty.Register("Dictionary", typeof(Dictionary<string, string>), typeof(PropertyListEditor),
            new PropertyMetadata(RebuildContext));

        public Dictionary<string, string> Dictionary
        {
            get { return (Dictionary<string, string>)GetValue(DictionaryProperty); }
            set { SetValue(DictionaryProperty, value); }
        }
        #endregion

        #region GroupFrameBrush
        public static readonly DependencyProperty GroupFrameBrushProperty = DependencyProperty.Register("GroupFrameBrush", typeof(Brush), typeof(PropertyListEditor),
            new PropertyMetadata(Brushes.DarkGray));

        public Brush GroupFrameBrush
        {
            get { return (Brush)GetValue(GroupFrameBrushProperty); }
            set { SetValue(GroupFrameBrushProperty, value); }
        }
        #endregion
        #region ContentHeight
        /// <summary>
        /// Written from the actual height of "groups" in groups_SizeChanged.
        /// </summary>
        public static readonly DependencyProperty ContentHeightProperty = DependencyProperty.Register("ContentHeight", typeof(double), typeof(PropertyListEditor),
            new PropertyMetadata((PropertyChangedCallback)null));
        #endregion

        #region VerticalScrollBarVisibility
        /// <summary>
        /// Stays Visible until the first size change lets UpdateScrollbarVisibility decide.
        /// </summary>
        public static readonly DependencyProperty VerticalScrollBarVisibilityProperty = DependencyProperty.Register("VerticalScrollBarVisibility", typeof(ScrollBarVisibility),
            typeof(PropertyListEditor), new PropertyMetadata(ScrollBarVisibility.Visible));
        #endregion

        #region MaxTitleColumnWidth
        public static readonly DependencyProperty MaxTitleColumnWidthProperty = DependencyProperty.Register("MaxTitleColumnWidth", typeof(double), typeof(PropertyListEditor),
            new PropertyMetadata(double.NaN));
        #endregion

        /// <summary>
        /// View model for one PropertyList and Dictionary pair. Groups is fixed when the controller
        /// is built. FilteredGroups is the subset shown, and its change notification drives the
        /// ItemsSource binding set in RebuildContext.
        /// </summary>
        public class Controller : NotifyPropertyChangedImpl
        {
            private PropertyList _PropertyList;
            private Dictionary<string, string> _Dictionary;
            private readonly PropertyListEditor _Editor;
            private PropertyGroupWrapper[] _FilteredGroups;

            public Controller(PropertyList propertyList, Dictionary<string, string> dictionary, PropertyListEditor editor)
            {
                _PropertyList = propertyList;
                // With no dictionary, edits still raise events, but they are stored in a private
                // dictionary the caller cannot reach.
                _Dictionary = dictionary ?? new Dictionary<string, string>();
                _Editor = editor;
                Groups = (propertyList?.PropertyGroups).EnsureNotNull().Select(g => new PropertyGroupWrapper(g, this)).ToArray();
                // Fills FilteredGroups through the same path that a Filter change uses, so it is
                // never null after construction.
                ApplyFilter(null);
            }

            public PropertyGroupWrapper[] Groups { get; }

            public PropertyGroupWrapper[] FilteredGroups
            {
                get { return _FilteredGroups; }

                set
                {
                    _FilteredGroups = value;
                    OnPropertyChanged(nameof(FilteredGroups));
                }
            }

            /// <summary>
            /// Null becomes "", so clearing a value stores an empty string instead of removing the
            /// key. Writing the value the key already holds does nothing and raises no event. A key
            /// that is absent is always written: for example, null on an unset key stores "" and
            /// raises the event with "".
            /// </summary>
            private void SetPropertyValue(PropertyWrapper wrapper, string value)
            {
                value = value ?? "";
                if (_Dictionary != null)
                {
                    string oldValue;
                    if (_Dictionary.TryGetValue(wrapper.Key, out oldValue) && oldValue == value)
                        return;
                    _Dictionary[wrapper.Key] = value;
                }
                _Editor.RaisePropertyChangedEvent(wrapper.Property, value);
            }

            /// <summary>
            /// Per-entry view model bound by the row templates. Value, IsChecked and SelectedItem
            /// all read and write the same dictionary slot, each reading it according to the
            /// entry's kind.
            /// </summary>
            public class PropertyWrapper : INotifyPropertyChanged
            {
                public readonly PropertyEntry Property;
                private PropertyGroup _Group;
                private Controller _Controller;
                public event PropertyChangedEventHandler PropertyChanged;

                public PropertyWrapper(PropertyEntry p, PropertyGroup g, Controller ctl)
                {
                    Property = p;
                    _Group = g;
                    _Controller = ctl;
                }

                public string Header { get { return Property.Name; } }
                public string Tooltip { get { return Property.Description; } }

                /// <summary>
                /// Plain concatenation with no separator, so group "ab" with entry "c" and group
                /// "a" with entry "bc" share the slot "abc".
                /// </summary>
                public string Key { get { return _Group.UniqueID + Property.UniqueID; } }

                private string RawValue
                {
                    // Null when there is no dictionary or the key is unset; callers treat null as
                    // "use the default".
                    get { return _Controller?._Dictionary?.GetOrDefault(Key); }
                }

                public string Value
                {
                    get
                    {
                        // For an enumerated entry whose stored value equals the internal value of
                        // the last picked suggestion, the suggestion's text is shown instead. For
                        // example, after picking a suggestion with internal value "3", Value reads
                        // that suggestion's ToString.
                        var raw = RawValue ?? Property.GetDefaultValue();
                        return Property is PropertyEntry.Enumerated && raw == _LastSelectedItem?.InternalValue ? _LastSelectedItem?.ToString() : raw;
                    }
                    set
                    {
                        // Compared with the stored value, not the displayed one.
                        if (value == RawValue)
                            return;
                        // Typed text equal to the friendly name of the last picked suggestion is
                        // mapped back to its internal value before it is stored.
                        if (Property is PropertyEntry.Enumerated
                            && value == _LastSelectedItem?.UserFriendlyName)
                            _Controller.SetPropertyValue(this, _LastSelectedItem?.InternalValue);
                        else
                            _Controller.SetPropertyValue(this, value);
                        // Only this setter notifies; the IsChecked and SelectedItem setters raise
                        // no PropertyChanged, so other bindings on the same row are not refreshed
                        // by them.
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
                    }
                }

                public bool IsChecked
                {
                    // The stored value is matched against ValueForTrue, then ValueForFalse, with
                    // null treated as "". An unset or unrecognised value gives DefaultValue. For
                    // example, with ValueForTrue "1" and ValueForFalse null, "" reads false and
                    // "yes" reads DefaultValue. A non-Boolean entry reads false.
                    get
                    {
                        var b = Property as PropertyEntry.Boolean;
                        if (b != null)
                        {
                            var raw = RawValue;
                            if (raw == null)
                                return b.DefaultValue;
                            if (raw == (b.ValueForTrue ?? ""))
                                return true;
                            if (raw == (b.ValueForFalse ?? ""))
                                return false;
                            return b.DefaultValue;
                        }
                        return false;
                    }
                    set
                    {
                        var b = Property as PropertyEntry.Boolean;
                        if (b != null)
                            _Controller.SetPropertyValue(this, value ? b.ValueForTrue : b.ValueForFalse);
                    }
                }

                public PropertyEntry.Enumerated.Suggestion SelectedItem
                {
                    get
                    {
                        var e = Property as PropertyEntry.Enumerated;
                        if (e == null)
                            return null;
                        var val = RawValue;
                        // The default suggestion is used only when DefaultEntryIndex falls inside
                        // the list.
                        var defaultItem = e.SuggestionList == null || e.DefaultEntryIndex < 0 || e.DefaultEntryIndex >= e.SuggestionList.Length ? null : e.SuggestionList[e.DefaultEntryIndex];
                        if (val == null)
                            return defaultItem;
                        // Exact, case-sensitive match on InternalValue.
                        var first = e.SuggestionList.EnsureNotNull().FirstOrDefault(s => s.InternalValue == val);
                        if (first != null)
                            return first;
                        // With free entry allowed, an unmatched value gives no selection, so the
                        // editable combo box keeps the typed text instead of snapping to the
                        // default.
                        if (e.AllowFreeEntry && val != null)
                            return null;
                        return defaultItem;
                    }

                    set
                    {
                        // Remembered so that Value can translate between the friendly name and the
                        // internal value.
                        _LastSelectedItem = value;
                        // Stores InternalValue, or the friendly name when InternalValue is null; a
                        // null selection stores "".
                        _Controller.SetPropertyValue(this, value?.InternalValue ?? value?.UserFriendlyName);
                    }
                }

                /// <summary>
                /// Used by the up and down buttons. A non-integral entry or unparsable text resets
                /// the value to the entry's default.
                /// </summary>
                public void HandleDelta(int delta)
                {
                    Value = AdjustValue(Value, delta) ?? Property.GetDefaultValue();
                }

                /// <summary>
                /// Parses decimal or "0x"-prefixed hex, adds delta, clamps to [MinValue, MaxValue]
                /// and keeps the input's format. For example, "0x0f" plus 1 with MaxValue 255 gives
                /// "0x10", and "10" minus 1 with MinValue 10 stays "10". Empty text gives the
                /// default; a non-integral entry or unparsable text gives null. Only a lowercase
                /// "0x" prefix selects hex.
                /// </summary>
                public string AdjustValue(string value, int delta)
                {
                    var i = Property as PropertyEntry.Integral;
                    if (i == null)
                        return null;
                    if (value.IsNullOrEmpty())
                        return Property.GetDefaultValue();
                    int n;
                    bool useHex = value.StartsWith("0x");
                    if (useHex)
                    {
                        if (!int.TryParse(value.Substring(2), NumberStyles.HexNumber, null, out n))
                            return null;
                    }
                    else
                        if (!int.TryParse(value, out n))
                        return null;

                    // Unchecked addition: int.MaxValue + 1 wraps to int.MinValue before the clamps
                    // run.
                    n += delta;
                    if (n < i.MinValue)
                        n = i.MinValue;
                    if (n > i.MaxValue)
                        n = i.MaxValue;
                    if (useHex)
                        return $"0x{n:x}";
                    return n.ToString();
                }

                public PropertyEntry.Enumerated.Suggestion[] Suggestions
                {
                    get
                    {
                        var e = Property as PropertyEntry.Enumerated;
                        return e == null ? null : e.SuggestionList;
                    }
                }

                public bool IsComboBoxEditable
                {
                    get
                    {
                        var e = Property as PropertyEntry.Enumerated;
                        return e == null ? false : e.AllowFreeEntry;

                    }
                }

                /// <summary>
                /// Matches a case-insensitive substring of the header, or a case-insensitive match
                /// of the whole key; a partial key does not match.
                /// </summary>
                public bool MatchesFilter(string filter)
                {
                    if (Header.ContainsInsensitive(filter))
                        return true;
                    if (StringComparer.InvariantCultureIgnoreCase.Compare(Key, filter) == 0)
                        return true;
                    return false;
                }

                private PropertyEntry.Enumerated.Suggestion _LastSelectedItem;
            }

            /// <summary>
            /// Every group refilters its own rows, even groups that end up hidden; groups left with
            /// no rows drop out.
            /// </summary>
            public void ApplyFilter(string filter)
            {
                FilteredGroups = Groups.Where(g => g.ApplyFilter(filter)).ToArray();
            }

            /// <summary>
            /// Expanded state starts from CollapsedByDefault and lives only as long as this
            /// controller.
            /// </summary>
            public class PropertyGroupWrapper : NotifyPropertyChangedImpl
            {
                private PropertyGroup _Group;
                private PropertyWrapper[] _FilteredProperties;
                private bool _IsExpanded;

                public PropertyGroupWrapper(PropertyGroup g, Controller ctl)
                {
                    _Group = g;
                    _IsExpanded = !g.CollapsedByDefault;
                    Properties = g.Properties.Select(p => new PropertyWrapper(p, g, ctl)).ToArray();
                    ApplyFilter(null);
                }

                public PropertyWrapper[] Properties { get; }
                public PropertyWrapper[] FilteredProperties
                {
                    get { return _FilteredProperties; }

                    set
                    {
                        _FilteredProperties = value;
                        OnPropertyChanged(nameof(FilteredProperties));
                    }
                }

                public string Title
                {
                    get { return _Group.Name; }
                }

                public bool IsExpanded
                {
                    get { return _IsExpanded; }

                    set
                    {
                        _IsExpanded = value;
                        OnPropertyChanged(nameof(IsExpanded));
                        // ContentVisibility is derived from _IsExpanded, so both must be notified.
                        OnPropertyChanged(nameof(ContentVisibility));
                    }
                }

                public Visibility ContentVisibility
                {
                    get
                    {
                        if (!_IsExpanded)
                            return Visibility.Collapsed;
                        return Visibility.Visible;
                    }
                }

                public Visibility HeaderVisibility
                {
                    get
                    {
                        // Untitled groups hide their header, but IsExpanded still controls their
                        // content.
                        if (string.IsNullOrEmpty(Title))
                            return Visibility.Collapsed;
                        return Visibility.Visible;
                    }
                }

                public bool ApplyFilter(string filter)
                {
                    // A title match keeps the whole group with all its rows; a null title counts
                    // as no match.
                    if (Title?.ContainsInsensitive(filter) ?? false)
                    {
                        FilteredProperties = Properties;
                        return true;
                    }
                    else
                    {
                        FilteredProperties = Properties.Where(p => p.MatchesFilter(filter)).ToArray();
                        return FilteredProperties.Length > 0;
                    }
                }
            }
        }

        public delegate void PropertyChangedHandler(PropertyListEditor sender, PropertyEntry entry, string newValue);

        public event PropertyChangedHandler PropertyChanged;

        /// <summary>
        /// Called by the controller after storing the value. newValue is the stored string, "" when
        /// null was set.
        /// </summary>
        public void RaisePropertyChangedEvent(PropertyEntry entry, string newValue)
        {
            PropertyChanged?.Invoke(this, entry, newValue);
        }

        /// <summary>
        /// Runs when either PropertyList or Dictionary changes, so setting both builds two
        /// controllers, and the first sees the old value of the other property. It relies on
        /// "groups" existing, which InitializeComponent in the constructor ensures.
        /// </summary>
        private static void RebuildContext(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var editor = (PropertyListEditor)d;
            var c = new Controller(editor.PropertyList, editor.Dictionary, editor);
            editor._Controller = c;
            editor.groups.SetBinding(ItemsControl.ItemsSourceProperty, new Binding("FilteredGroups") { Source = c });
        }

        private void Up_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            // The button's DataContext is the row wrapper; anything else is ignored.
            var w = button.DataContext as Controller.PropertyWrapper;
            w?.HandleDelta(1);
        }

        private void Down_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            var w = button.DataContext as Controller.PropertyWrapper;
            w?.HandleDelta(-1);
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == FilterProperty)
            {
                // Does nothing before the first rebuild because no controller exists yet.
                _Controller?.ApplyFilter(e.NewValue as string);
            }
        }

        /// <summary>
        /// Normalises typed text with delta 0, which clamps it into range and keeps hex form. For
        /// example, with MaxValue 100, typing "150" stores "100" and pushes it back into the box.
        /// Unparsable text falls back to the current Value, so the box is reset to it.
        /// </summary>
        private void NumericEdit_TextChanged(object sender, TextChangedEventArgs e)
        {
            var tb = sender as TextBox;
            var c = tb.DataContext as Controller.PropertyWrapper;
            var adjusted = c?.AdjustValue(tb.Text, 0) ?? c.Value;
            // Writing only on change avoids a redundant store and event.
            if (c.Value != adjusted)
                c.Value = adjusted;
            if (tb.Text != adjusted)
            {
                var be = tb.GetBindingExpression(TextBox.TextProperty);
                // Re-reads the bound Value into the text box when the clamped text differs from
                // what was typed.
                be.UpdateTarget();
            }
        }

        public double ContentHeight
        {
            get { return (double)GetValue(ContentHeightProperty); }
            set { SetValue(ContentHeightProperty, value); }
        }
        private void groups_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            double delta = Math.Abs(ContentHeight - groups.ActualHeight);
            //Calling UpdateScrollbarVisibility directly does not always work properly
            //so we have this hack here
            var minDelta = ContentHeight < groups.ActualHeight ? 0 : 20;
            // Growth is always recorded because minDelta is 0, but a shrink under 20 is ignored.
            // For example, with ContentHeight 300, an actual height of 290 is skipped and 310 is
            // recorded.
            if (delta >= minDelta)
            {
                BindingTarget.SetValueOrBind(this, ContentHeightProperty, groups.ActualHeight, SetValueOptions.Current);

                UpdateScrollbarVisibility();
            }
        }

        /// <summary>
        /// The bar is Visible only when the content is taller than the viewport; otherwise it is
        /// Hidden.
        /// </summary>
        private void UpdateScrollbarVisibility()
        {
            if (groups.ActualHeight > scrollViewer.ActualHeight)
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Visible;
            }
            else
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;
            }
        }

        public ScrollBarVisibility VerticalScrollBarVisibility
        {
            get { return (ScrollBarVisibility)GetValue(VerticalScrollBarVisibilityProperty); }
            set
            {
                SetValue(VerticalScrollBarVisibilityProperty, value);
            }
        }

        private void scrollViewer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // A viewport resize re-evaluates the scrollbar without touching ContentHeight.
            UpdateScrollbarVisibility();
        }

        public double MaxTitleColumnWidth
        {
            get { return (double)GetValue(MaxTitleColumnWidthProperty); }
            set { SetValue(MaxTitleColumnWidthProperty, value); }
        }
    }
}
