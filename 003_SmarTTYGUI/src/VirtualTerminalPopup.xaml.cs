/*
 * Code-behind for the suggestion popup over the virtual terminal. Mouse presses in its list go to
 * the SuggestionPopupController in its DataContext, and a hint tooltip follows the selected entry.
 * Shortcut button clicks on file or directory entries go to the main window controller passed in
 * at construction.
 */
using SmarTTY.GUI.Backend;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using VisualTTY;

namespace SmarTTY.GUI
{
    /// <summary>
    /// Interaction logic for VirtualTerminalPopup.xaml
    /// </summary>
    public partial class VirtualTerminalPopup : UserControl
    {
        private MainWindowController _Controller;
        /// <summary>
        /// The tooltip comes from the "hint" resource and is reused for every selection, being
        /// moved and rebound rather than recreated.
        /// </summary>
        private ToolTip _ToolTop;

        public VirtualTerminalPopup(MainWindowController controller)
        {
            InitializeComponent();
            this._Controller = controller;
            this._ToolTop = this.Resources["hint"] as ToolTip;
        }

        private void ListBox_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // The item is the DataContext of the element under the mouse; presses outside any item
            // pass null to the controller.
            SuggestionPopupController.Item item = (e.OriginalSource as FrameworkElement)?.DataContext as SuggestionPopupController.Item;
            (this.DataContext as SuggestionPopupController)?.OnItemMouseDown(item);
        }

        private void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Closing first means the previous item's hint never lingers, even when the new item
            // has no info to show.
            _ToolTop.IsOpen = false;

            if (e.AddedItems?.Count > 0)
            {
                ListBox listBox = sender as ListBox;

                if (listBox != null)
                {
                    object o = e.AddedItems[0];
                    // Scrolling first helps ensure a container exists for the item;
                    // ContainerFromItem returns null for items with no generated container, and
                    // then no tooltip is shown.
                    listBox.ScrollIntoView(o);

                    DependencyObject dependencyObject = listBox.ItemContainerGenerator.ContainerFromItem(o);

                    ListBoxItem lbi = dependencyObject as ListBoxItem;
                    if (lbi != null)
                    {
                        var castItem = o as SuggestionPopupController.Item;

                        if (castItem != null && castItem.Entry.EntryInfo != null)
                        {
                            // ContextIdle runs after pending layout and rendering, so the tooltip
                            // is placed against the row at its scrolled position.
                            this.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() =>
                            {
                                _ToolTop.PlacementTarget = lbi;
                                _ToolTop.DataContext = castItem.Entry.EntryInfo;
                                _ToolTop.IsOpen = true;
                            }));
                        }
                    }
                }
            }
        }

        private void ShortcutButton_Click(object sender, RoutedEventArgs e)
        {
            SuggestionPopupController.Item item = (sender as FrameworkElement)?.DataContext as SuggestionPopupController.Item;
            VirtualTerminalPopupSummary.FileOrDirectoryInfo fd = item?.Entry.EntryInfo as VirtualTerminalPopupSummary.FileOrDirectoryInfo;

            // Only file or directory entries have a shortcut; other entry types are ignored.
            if (fd != null)
                _Controller.HandleShortcut(fd);
        }
    }
}
