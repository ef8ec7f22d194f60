/*
 * Code-behind for a file list bound to a FileExplorer DataContext. Double-click, Return or the
 * toolbar buttons open the selected files or enter a directory, and Backspace goes to the parent.
 * File actions leave the control only as FileActionRequested events, which the host handles.
 * Selection changes keep the Download, Edit and Navigate buttons matched to what is selected, and
 * an emptied selection falls back to the first item. The filter text box is resized to fill
 * whatever toolbar width the other items leave.
 */
using SmarTTY.GUI.Backend;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SmarTTY.GUI;
using System.Windows.Threading;

namespace SmarTTY.GUI
{
    /// <summary>
    /// Interaction logic for FileListControl.xaml
    /// </summary>
    public partial class FileListControl : UserControl
    {
        /// <summary>
        /// Nesting depth of TransferList_SelectionChanged. Setting SelectedItem inside the handler
        /// raises it again, and the depth check stops this after a few levels.
        /// </summary>
        private int _SelDepth;

        public FileListControl()
        {
            InitializeComponent();
            ResizeFilter();
        }

        private void OpenFile_Click(object sender, RoutedEventArgs e)
        {
            ActivateSelection();
        }

        private void DownloadFile_Click(object sender, RoutedEventArgs e)
        {
            // Raises one Download event per selected file and skips directories.
            foreach(var item in TransferList.SelectedItems.OfType<FileExplorer.ItemWrapper>())
            {
                if(!item.Entry.IsDirectory)
                {
                    FileActionRequested?.Invoke(this, new FileEventArgs()
                    {
                        FullPath = item.FullPath,
                        Event = FileEvent.Download
                    });
                }
            }
        }

        private void TransferList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // The count goes up inside try and down in finally, so the depth stays balanced
                // even if the handler throws.
                _SelDepth++;
                bool foundDir = false;
                bool foundFile = false;
                foreach (var item in TransferList.SelectedItems.OfType<FileExplorer.ItemWrapper>())
                {
                    if (item.Entry.IsDirectory)
                    {
                        foundDir = true;
                    }
                    else
                    {
                        foundFile = true;
                    }
                }
                // A mixed selection shows all three buttons, and an empty one hides them all.
                cmdDownload.Visibility = foundFile ? Visibility.Visible : Visibility.Collapsed;
                cmdEdit.Visibility = foundFile ? Visibility.Visible : Visibility.Collapsed;
                cmdNavigate.Visibility = foundDir ? Visibility.Visible : Visibility.Collapsed;
                // When the selection empties in a non-empty list, the first item is selected again
                // so the list keeps a current entry.
                if (TransferList.SelectedItems.Count == 0 && TransferList.Items.Count > 0 && _SelDepth < 5)
                {
                    TransferList.SelectedItem = TransferList.Items[0];
                    FocusFirstItem();
                }
            }
            finally
            {
                _SelDepth--;
            }
        }

        private void FocusFirstItem()
        {
            // Queued at ContextIdle so it runs after pending layout work, when the container for
            // item 0 is more likely to exist. Any error is swallowed.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    var element = TransferList.ItemContainerGenerator.ContainerFromIndex(0);
                    // Moves focus only when the window itself, rather than some control inside it,
                    // holds keyboard focus.
                    if (Keyboard.FocusedElement is Window)
                    {
                        if (element is IInputElement inputElement)
                        {
                            FocusManager.SetFocusedElement(this, inputElement);
                        }
                        FocusRequested?.Invoke(this, EventArgs.Empty);
                    }
                }
                catch
                {

                }
            }), DispatcherPriority.ContextIdle);
        }
        public event EventHandler FocusRequested;

        private void ListView_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Return:
                    ActivateSelection();
                    break;

                case Key.Back:
                    (DataContext as FileExplorer)?.GoToDirectory("..");
                    break;
            }
        }

        public event EventHandler<FileEventArgs> FileActionRequested;
        private void ActivateSelection()
        {
            try
            {
                // Copied to an array first, so the loop does not enumerate SelectedItems while
                // navigation or event handlers change the selection.
                foreach(var item in TransferList.SelectedItems.OfType<FileExplorer.ItemWrapper>().ToArray())
                {
                    if(item.Entry.IsDirectory)
                    {
                        (DataContext as FileExplorer)?.GoToDirectory(item.Entry.Name);
                    }
                    else
                    {
                        // Files over 1 MiB need confirmation, and Ask is only called in that case.
                        // A 500,000-byte file opens at once, while a 2,000,000-byte file asks
                        // first.
                        if (item.Entry.Size <= 1048576L || MessageBoxes.Ask($"{item.FullPath} is {item.Size} in size. Are you sure you want to edit it?"))
                        {
                            FileActionRequested?.Invoke(this, new FileEventArgs()
                            {
                                FullPath = item.FullPath,
                                Event = FileEvent.Open
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBoxes.Exception(ex);
            }
        }

        public class FileEventArgs : EventArgs
        {
            public FileEvent Event;
            public string FullPath;
        }
        public enum FileEvent
        {
            Open,
            Download
        }

        private void TransferList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ActivateSelection();
        }

        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Passes the control's visibility on to the explorer as IsActive, then refits the
            // filter box.
            if (e.NewValue is bool isActive && DataContext is FileExplorer fexp)
            {
                fexp.IsActive = isActive;
            }
            ResizeFilter();
        }

        private void ToolBar_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            ResizeFilter();
        }

        private void ResizeFilter()
        {
            try
            {
                // Sums the widths of all other toolbar items. Zero means they have not been
                // measured yet, so the width is left alone.
                var width = Math.Ceiling(toolBar.Items.OfType<FrameworkElement>().Where(i => i != txtFilter).Sum(i => i.ActualWidth));
                if (width == 0)
                {
                    return;
                }
                // The filter takes the rest minus 32 pixels. For example, a 600-wide toolbar with
                // 250 already used gives 318.
                txtFilter.Width = toolBar.ActualWidth - width - 32;
            }
            catch
            {

            }
        }

        private void Navigate_Click(object sender, RoutedEventArgs e)
        {
            ActivateSelection();
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            (DataContext as FileExplorer)?.Refresh();
        }

        /// <summary>
        /// Focuses the first item again only when the control becomes enabled.
        /// </summary>
        private void ContentControl_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if(e.NewValue is bool isEnabled && isEnabled)
            {
                FocusFirstItem();
            }
        }
    }
}
