/*
 * A dialog that lists build variables as "$(name)" entries with their resolved values, narrowed by
 * a case-insensitive filter on name or value. ControllerImpl holds the state the window shows: the
 * filter text, the filtered array and the selected entry. Changing the filter rebuilds the list
 * from the variable manager. Changing the selection recomputes a list of modifier expressions,
 * each resolved through the same manager. The window itself sizes the list columns and copies the
 * names of selected rows to the clipboard.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Controls;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using System.Windows.Media;
using VelmeNex.WPF.Basics;
using VisualGDB.GUI.WPF;
using MeldeTia.Tools;
using VisualGDB.Common_GUI.WPF;

namespace VisualGDB.Common_GUI.WPF
{
    /// <summary>
    /// Interaction logic for VariableListWindow.xaml
    /// </summary>
    public partial class VariableListWindow : Window
    {
        public VariableListWindow(VariableManager varMgr)
        {
            // Controller is a get-only property with no change notification, so it is assigned
            // before InitializeComponent to exist when the window's components are set up.
            Controller = new ControllerImpl(varMgr);
            InitializeComponent();
            AdvancedMessageBox.FixWindowParent(this);
        }

        public static void Run(VariableManager varMgr)
        {
            var window = new VariableListWindow(varMgr);
            HostHelpers.ShowWindowDialog(window);
        }

        public ControllerImpl Controller { get; }

        public class ControllerImpl : NotifyPropertyChangedImpl
        {
            private string _Filter;
            private Entry _SelectedEntry;
            private Entry[] _FilteredVariables;
            private VariableManager _VarMgr;

            /// <summary>
            /// A default Entry has a null Name; ModifierExpressions treats that as "nothing
            /// selected".
            /// </summary>
            public struct Entry
            {
                private readonly string _Name;
                private readonly string _Value;

                public Entry(KeyValuePair<string, string> kv)
                {
                    _Name = "$(" + kv.Key + ")";
                    _Value = kv.Value;
                }

                public string Name
                {
                    [ReadOnlyMarker]
                    get { return _Name; }
                }

                public string Value
                {
                    [ReadOnlyMarker]
                    get { return _Value; }
                }
            }

            public string IntroText => "VisualKernel provides build variables listed below. You can use them everywhere in VisualKernel project settings.";

            public string Title => "VisualKernel Build Variables";

            public string Filter
            {
                get { return _Filter; }
                set
                {
                    _Filter = value;
                    OnPropertyChanged(nameof(Filter));
                    // Every assignment re-reads the resolved values instead of filtering the
                    // previous array, so setting the same text again still refreshes the list.
                    FilteredVariables = _VarMgr.GetResolvedValues().EnsureNotNull().Where(MatchesFilter).Select(v => new Entry(v)).ToArray();
                }
            }

            /// <summary>
            /// A null or empty filter matches everything; otherwise a substring of the key or value
            /// matches, ignoring case, so "src" matches key "SRCDIR". Null keys or values are
            /// skipped rather than failing.
            /// </summary>
            private bool MatchesFilter(KeyValuePair<string, string> kv)
            {
                if (string.IsNullOrEmpty(_Filter))
                    return true;
                if (kv.Key != null && kv.Key.IndexOf(_Filter, StringComparison.InvariantCultureIgnoreCase) != -1)
                    return true;
                if (kv.Value != null && kv.Value.IndexOf(_Filter, StringComparison.InvariantCultureIgnoreCase) != -1)
                    return true;
                return false;
            }

            public bool ShowSuggestionPopups
            {
                get => HostHelpers.AppServices.AppSettings.Common.GUI.ShowCompletionSuggestionsInSettings;
                set
                {
                    HostHelpers.AppServices.AppSettings.Common.GUI.ShowCompletionSuggestionsInSettings = value;
                    // The setting is saved at once on every change, not when the dialog closes.
                    HostHelpers.AppServices.AppSettings.Save();
                    OnPropertyChanged(nameof(ShowSuggestionPopups));
                }
            }

            public Entry SelectedEntry
            {
                get { return _SelectedEntry; }
                set
                {
                    _SelectedEntry = value;
                    OnPropertyChanged(nameof(SelectedEntry));
                    // ModifierExpressions is computed from the selection and has no setter, so its
                    // change is raised here.
                    OnPropertyChanged(nameof(ModifierExpressions));
                }
            }

            public Entry[] ModifierExpressions
            {
                get
                {
                    var entry = _SelectedEntry;
                    if (entry.Name == null)
                        return new Entry[0];
                    return BuildVariableResolver.ModifierNames.ArraySelect(m =>
                    {
                        // The "$(" and ")" wrapping added by Entry is removed: "$(Foo)" gives
                        // "Foo", then "Foo.m" for each modifier m. The new Entry wraps that again
                        // as "$(Foo.m)" and pairs it with Transform's result.
                        var expr = entry.Name.Trim('$', '(', ')');
                        string s = expr + "." + m;
                        return new Entry(new KeyValuePair<string, string>(s, _VarMgr.Transform("$(" + s + ")")));
                    });
                }
            }

            public Entry[] FilteredVariables
            {
                get => _FilteredVariables;
                set
                {
                    _FilteredVariables = value;
                    OnPropertyChanged(nameof(FilteredVariables));
                }
            }

            public ControllerImpl(VariableManager varMgr)
            {
                _VarMgr = varMgr;
                // This must follow the _VarMgr assignment because the Filter setter reads it; the
                // empty filter fills the list with every variable.
                Filter = "";
            }
        }

        private void ListView_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            try
            {
                var gridView = ((sender as ListView).View as GridView);
                // Subtracts a 12-pixel margin and the scroll bar width, then splits 1:2. For
                // example, 612 wide with a 17-pixel bar leaves 583, giving columns of about 194.3
                // and 388.7. Fewer than two columns throws, and the exception is logged.
                double width = (sender as ListView).ActualWidth - 12 - System.Windows.Forms.SystemInformation.VerticalScrollBarWidth;
                var columns = gridView.Columns.ToArray();
                columns[0].Width = width * 1 / 3;
                columns[1].Width = width * 2 / 3;
            }
            catch (Exception ex)
            {
                Logger.Logger6.LogException(ex, "failed to resize memory explorer columns");
            }
        }

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            // The ListView is found through the context menu's placement target; if any link is
            // missing, items is empty and an empty string is passed on.
            var view = ((sender as MenuItem)?.Parent as ContextMenu)?.PlacementTarget as ListView;
            var items = view?.SelectedItems.EnsureNotNull().OfType<ControllerImpl.Entry>().ArraySelect(i => i.Name) ?? new string[0];
            ClipboardHelper.SetText(new WindowInteropHelper(this).Handle, string.Join("\n", items));
        }
    }
}
