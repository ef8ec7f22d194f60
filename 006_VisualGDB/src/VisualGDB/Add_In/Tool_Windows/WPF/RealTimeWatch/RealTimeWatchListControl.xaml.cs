/*
 * Edits the list of real-time watch expressions, which keeps an empty placeholder row at its end
 * for typing a new one. When an edit box finishes, the item's text becomes a by-name request that
 * is passed to whoever handles ParseExpression. The returned data provider, or an error provider
 * if the handler throws, is stored on the item, and the item is dropped when no provider comes
 * back. Deleting, emptying or failing a row disposes its old data before removing it. Selection
 * and keyboard focus then move to a neighbouring row.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VisualGDB.Add_In.Tool_Windows.WPF.RealTimeWatch
{
    /// <summary>
    /// Interaction logic for RealTimeWatchListControl.xaml
    /// </summary>
    public partial class RealTimeWatchListControl : UserControl
    {
        /// <summary>
        /// The default collection holds one item with null text, which is the trailing placeholder
        /// row that the handlers below keep at the end of the list.
        /// </summary>
        public static readonly DependencyProperty ItemsProperty = DependencyProperty.Register("Items", 
            typeof(ObservableCollection<RealTimeWatchItem>),
            typeof(RealTimeWatchListControl), 
            new PropertyMetadata(new ObservableCollection<RealTimeWatchItem>() { new RealTimeWatchItem() { Text = null } }));

        public static readonly DependencyProperty CompletionItemsProperty = DependencyProperty.Register("CompletionItems",
            typeof(ICompletionPopupContentProvider),
            typeof(RealTimeWatchListControl),
            new PropertyMetadata(null));

        public static readonly DependencyProperty WatchColumnWidthProperty = DependencyProperty.Register("WatchColumnWidth", 
            typeof(double), typeof(RealTimeWatchListControl), new PropertyMetadata(double.NaN));

        public static readonly DependencyProperty TypeColumnWidthProperty = DependencyProperty.Register("TypeColumnWidth",
            typeof(double), typeof(RealTimeWatchListControl), new PropertyMetadata(double.NaN));

        public static readonly DependencyProperty CanEditWatchesProperty = DependencyProperty.Register("CanEditWatches",
            typeof(bool), typeof(RealTimeWatchListControl), new PropertyMetadata(true));

        /// <summary>
        /// Handlers return the data provider for a request. A null return with no exception means
        /// nothing matched, and ReparseItem then removes the item.
        /// </summary>
        public delegate IRealtimeDataProvider ParseExpressionHandler(RealtimeWatchRequest rq, bool nonStopReparse);
        public event ParseExpressionHandler ParseExpression;

        public RealTimeWatchListControl()
        {
            InitializeComponent();
        }

        public ICompletionPopupContentProvider CompletionItems { get => (ICompletionPopupContentProvider)GetValue(CompletionItemsProperty); 
            set => SetValue(CompletionItemsProperty, value); }  

        public ObservableCollection<RealTimeWatchItem> Items { get => (ObservableCollection<RealTimeWatchItem>)GetValue(ItemsProperty); set => SetValue(ItemsProperty, value); } 
        public double WatchColumnWidth { get => (double)GetValue(WatchColumnWidthProperty); set => SetValue(WatchColumnWidthProperty, value); }

        public double TypeColumnWidth { get => (double)GetValue(TypeColumnWidthProperty); set => SetValue(TypeColumnWidthProperty, value); }

        public bool CanEditWatches { get => (bool)GetValue(CanEditWatchesProperty); set => SetValue(CanEditWatchesProperty, value); }

        /// <summary>
        /// Delete removes the selected watch. The upper bound on SelectedIndex excludes the last
        /// row, so the placeholder is never deleted this way.
        /// </summary>
        private void ListBox_KeyDown(object sender, KeyEventArgs e)
        {
            if(e.Key==Key.Delete && CanEditWatches)
            {
                var lb = sender as System.Windows.Controls.ListBox;
                if (lb.SelectedIndex >= 0 && lb.SelectedIndex < Items.Count - 1)
                {
                    var idx = lb.SelectedIndex;

                    Items[idx]?.Data?.Dispose();
                    Items.RemoveAt(idx);

                    // If removal leaves the index on the placeholder, selection steps back to the
                    // previous real watch. Deleting b from [a, b, placeholder] leaves idx 1 equal
                    // to Count-1, so a at index 0 is selected.
                    if(idx > 0 && idx==Items.Count-1)
                    {
                        idx--;
                    }
                   
                    lb.SelectedIndex = idx;
                    // ContainerFromIndex returns null when the row has no generated container, and
                    // focus is then left where it is.
                    if (lb.ItemContainerGenerator.ContainerFromIndex(idx) is ListBoxItem item)
                    {
                        item.Focus();
                    }
                }

            }
        }

        private void OnDemandEditBox_EditCompleted(object sender, System.EventArgs e)
        {
            var item = (sender as FrameworkElement)?.DataContext as RealTimeWatchItem;
            if (item == null)
                return;

            // An emptied item takes the removal branch only when it is not the trailing
            // placeholder. An empty placeholder falls through both branches, so nothing happens.
            if (string.IsNullOrEmpty(item.Text) && Items.Count > 0 && item != Items[Items.Count - 1]) //If empty text, remove item
            {
                int idx = Items.IndexOf(item);
                if (idx > 0)
                {
                    Items[idx]?.Data?.Dispose();
                    Items.RemoveAt(idx);
                    ItemListBox.SelectedIndex = idx;
                }
            }
            else if (!string.IsNullOrEmpty(item.Text)) //Not empty, update data or add new item if this is a last item
            {
                // Reparsing happens only when the text differs from the expression the current
                // data came from, so confirming unchanged text keeps the existing provider.
                if (item.Text != item.Data?.OriginalExpression)
                {
                    item.OriginalRequest = new RealtimeWatchRequest.ByName() { Name = item.Text };
                    // A false result means ReparseItem has already removed the item, so adding a
                    // row and navigating are skipped.
                    if (!ReparseItem(item, false))
                        return;
                }

                // Filling in the placeholder turns it into a real watch, so a fresh empty row is
                // appended to keep one at the end.
                if(Items.Count > 0 && item == Items[Items.Count - 1]) //If last item in the list, add new empty item
                    Items.Add(new RealTimeWatchItem());

                int navToIndex = -1;

                // The key that ended editing picks the next row, clamped to the list. With 4 items
                // and row 3 selected, Down gives Min(3, 4) = 3, and Up from row 0 stays at 0.
                // Other keys leave focus alone.
                switch (item.LastEditEndKey)
                {
                    case Key.Up: navToIndex = Math.Max(0, ItemListBox.SelectedIndex - 1); break;
                    case Key.Return:
                    case Key.Down: navToIndex = Math.Min(Items.Count - 1, ItemListBox.SelectedIndex + 1); break;
                }

                if (navToIndex != -1)
                {
                    // Layout is forced first so that a row appended just above has a generated
                    // container that can be focused.
                    ItemListBox.UpdateLayout();
                    if (ItemListBox.ItemContainerGenerator.ContainerFromIndex(navToIndex) is ListBoxItem newItem)
                    {
                        newItem.Focus();
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when the item stays in the list, holding either the parsed provider or an
        /// error provider. showError only controls logging, and the caught exception is kept for
        /// the error provider either way.
        /// </summary>
        private bool ReparseItem(RealTimeWatchItem item, bool showError = true)
        {
            IRealtimeDataProvider result = null;
            Exception exception = null;

            // With no handler attached, the invoke yields null, which is treated like an unmatched
            // request.
            try { result = ParseExpression?.Invoke(item.OriginalRequest, false); }
            catch (Exception exc) { if (showError)ErrorReporter.LogException(exc); exception = exc;  }

            // The old provider is disposed on every path, including the one that removes the item.
            item.Data?.Dispose();

            if (result == null && exception == null)
            {
                //User entered request that didn't match any queriers. Remove the item.
                var idx = Items.IndexOf(item);
                // Removing the last row would leave the list with no placeholder, so in that case
                // a new empty item is added back.
                bool isLast = Items.Count - 1 == idx;
                Items.RemoveAt(idx);
                ItemListBox.SelectedIndex = idx;
                if (isLast)
                    Items.Add(new RealTimeWatchItem());
                return false;
            }

            if (exception != null)
                item.Data = new ParseErrorPseudoDataProvider(item.OriginalRequest.UserFriendlyName, exception);
            else
            {
                item.Data = result;
                // A freshly parsed provider starts on its first data source.
                item.Data.SelectedSourceIndex = 0;
            }

            return true;
        }

        private void OnDemandEditBox_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            var item = (sender as FrameworkElement)?.DataContext as RealTimeWatchItem;
            if (item == null)
                return;

            // Stores the edit box's rendered height on its item.
            item.ConfiguredHeight = (sender as FrameworkElement).ActualHeight; 
        }

        private void ItemListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            var item = (sender as FrameworkElement)?.DataContext as RealTimeWatchItem;
            if (item == null)
                return;

            ReparseItem(item, false);
        }

        /// <summary>
        /// Lets the selected watch handle Escape. Returns false when nothing is selected or the
        /// item does not take it.
        /// </summary>
        public bool TryConsumeEscape()
        {
            if ((ItemListBox.SelectedItem as RealTimeWatchItem)?.TryConsumeEscape() ?? false)
                return true;

            return false;
        }
    }
}
