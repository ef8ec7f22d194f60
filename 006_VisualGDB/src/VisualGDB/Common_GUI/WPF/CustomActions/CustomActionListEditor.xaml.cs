/*
 * Hosts the list editor control. It owns a ControllerImpl and mirrors the controller's actions
 * into the ActionList dependency property. When that property is set from outside, it rebuilds the
 * controller, and a reentrancy guard breaks the loop between the two directions. Buttons create
 * preconfigured actions, keys and buttons run delete, copy, paste and skip, and drag-and-drop
 * reorders or copies wrappers, also between editors. Editors can nest: an expanded external list
 * shows its own editor, which registers itself on the wrapper so commands and selection clearing
 * can reach it.
 */
using System.CodeDom.Compiler;
using System;
using BSPEngine;
using Microsoft.Win32;
using MeldeTia.Tools;
using VelmeNex.WPF;
using VelmeNex.WPF.FilesAndLists;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Collections.Generic;
using System.Windows.Threading;
using ZalmeZa.Commands;
using VisualGDBProjectHelpers;

namespace VisualGDB.Common_GUI.WPF.CustomActions
{
    public partial class CustomActionListEditor : UserControl
    {
        public CustomActionListEditor()
        {
            // The controller and its callbacks are wired before InitializeComponent, so any
            // ActionList value applied while the XAML loads already reaches a ready controller.
            Controller = new ControllerImpl();
            Controller.ResolveRelativePropertySheet = ResolveRelativePropertySheet;
            Controller.ProvideUnsavedFileManager = ProvideUnsavedFileManager;
            Controller.ActionsChanged += Controller_ActionsChanged;
            InitializeComponent();
            Unloaded += CustomActionListEditor_Unloaded;
            _CleanupTimer.Tick += _CleanupTimer_Tick;
            _CleanupTimer.IsEnabled = false;
        }

        /// <summary>
        /// Item currently showing a drop marker, kept so the marker can be cleared when the pointer
        /// moves elsewhere or the drop completes.
        /// </summary>
        ControllerImpl.ActionWrapper _HighlightedItem;
        /// <summary>
        /// Where the left button went down, in window coordinates. default(Point) means no drag may
        /// start from this press.
        /// </summary>
        Point _StartPoint;
        /// <summary>
        /// Countdown of timer ticks left before a stale drop marker is removed; 0 means no removal
        /// is pending.
        /// </summary>
        int _DragCancelPending;
        const string CustomActionDataObjectName = "DravidorCustomAction";
        /// <summary>
        /// Last selection seen, used to clear nested-editor selections when the outer selection
        /// changes.
        /// </summary>
        ControllerImpl.ActionWrapper[] _PreviousSelection;

        public ControllerImpl Controller { get; }

        /// <summary>
        /// Decrements only while a countdown is running. The marker is cleared on the tick that
        /// reaches zero, so with the 100 ms interval a value of 4 gives about 400 ms.
        /// </summary>
        private void _CleanupTimer_Tick(object sender, EventArgs e)
        {
            if (_DragCancelPending > 0 && --_DragCancelPending == 0)
            {
                _HighlightedItem?.SetDragHighlight(ControllerImpl.DragHighlight.None);
                _HighlightedItem = null;
            }
        }

        private void CustomActionListEditor_Unloaded(object sender, RoutedEventArgs e)
        {
            _CleanupTimer.IsEnabled = false;
        }

        DispatcherTimer _CleanupTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(100)
        };

        ReentrancyGuard _Sync = new ReentrancyGuard();

        /// <summary>
        /// Controller_ActionsChanged runs only when it can enter the guard. Changes caused while
        /// the guard is already held, by the property setter or the drop handler, do not push a
        /// list back.
        /// </summary>
        private void Controller_ActionsChanged()
        {
            using (var scope = _Sync.Enter())
                if (scope.Entered)
                    UpdateActionList();
        }

        void UpdateActionList()
        {
            // Pushes a freshly built list into ActionList. If ActionList is bound, SetValueOrBind
            // with SetValueOptions.Current is what lets the value reach the bound source.
            BindingTarget.SetValueOrBind(this, ActionListProperty, Controller.ToActionList(), SetValueOptions.Current);
        }


        public CustomActionList ActionList
        {
            get { return (CustomActionList)GetValue(ActionListProperty); }
            set { SetValue(ActionListProperty, value); }
        }

        public static readonly DependencyProperty ShowAndroidActionsProperty = DependencyProperty.Register(
            "ShowAndroidActions", typeof(bool), typeof(CustomActionListEditor), new UIPropertyMetadata(false));

        public bool ShowAndroidActions
        {
            get { return (bool)GetValue(ShowAndroidActionsProperty); }
            set { SetValue(ShowAndroidActionsProperty, value); }
        }

        public static readonly DependencyProperty ActionListProperty = DependencyProperty.Register(
            "ActionList", typeof(CustomActionList), typeof(CustomActionListEditor), new UIPropertyMetadata());

        public static readonly DependencyProperty BaseDirectoryProperty = DependencyProperty.Register(
            "BaseDirectory", typeof(string), typeof(CustomActionListEditor), new PropertyMetadata(null));

        public string BaseDirectory
        {
            get { return (string)GetValue(BaseDirectoryProperty); }
            set { SetValue(BaseDirectoryProperty, value); }
        }

        public static readonly DependencyProperty ShowEditPanelProperty = DependencyProperty.Register(
           "ShowEditPanel", typeof(bool), typeof(CustomActionListEditor), new UIPropertyMetadata(true));

        public bool ShowEditPanel
        {
            get => (bool) GetValue(ShowEditPanelProperty);
            set => SetValue(ShowEditPanelProperty, value);
        }

        /// <summary>
        /// An externally assigned ActionList rebuilds the controller. The guard stops the resulting
        /// ActionsChanged events from writing a new list back into the property while it is being
        /// applied.
        /// </summary>
        protected override void OnPropertyChanged(System.Windows.DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == ActionListProperty)
                using (var scope = _Sync.Enter())
                    if (scope.Entered)
                        Controller.SetRawActions(e.NewValue as CustomActionList);
        }

        private void AddRunCommand_Click(object sender, RoutedEventArgs e)
        {
            var action = new CommandLineAction
            {
                WorkingDirectory = "$(BuildDir)",
                RemoteHost = RemoteHostSettings.BuildMachineShortcut,
            };
            Controller.AddAction(action);
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            RunEditCommand(EditCommand.Delete);
        }

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            RunEditCommand(EditCommand.Copy);
        }

        private void Paste_Click(object sender, RoutedEventArgs e)
        {
            RunEditCommand(EditCommand.Paste);
        }

        /// <summary>
        /// A drag starts only while the left button is held, from a press recorded by
        /// PreviewMouseLeftButtonDown, and after the pointer passes the system drag threshold on
        /// either axis.
        /// </summary>
        private void itemList_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            Point mousePos = e.GetPosition(null);
            var diff = _StartPoint - mousePos;

            if (e.LeftButton == MouseButtonState.Pressed)
            {
                if (_StartPoint != default(Point))
                {
                    if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
                       Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
                    {
                        var items = itemList.SelectedItems?.OfType<ControllerImpl.ActionWrapper>()?.ToArray();
                        if (!items.IsNullOrEmpty())
                        {
                            // The payload carries the source controller, so a drop into another
                            // editor can remove the items from the editor they came from.
                            var data = new DataObject(CustomActionDataObjectName, new DragPayload(Controller, items));

                            try
                            {
                                DragDrop.DoDragDrop(itemList, data, DragDropEffects.Move | DragDropEffects.Copy);
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
        }

        private void itemList_DragEnter(object sender, DragEventArgs e)
        {
            // Re-entering the list cancels any pending marker removal. Data that is not action
            // wrappers is refused.
            _DragCancelPending = 0;
            if (!e.Data.GetDataPresent(CustomActionDataObjectName))
                e.Effects = DragDropEffects.None;
        }

        private void itemList_Drop(object sender, DragEventArgs e)
        {
            // The default target is the end of the list, used when no item is highlighted.
            int newIndex = Controller.Actions.Count;
            
            var editor = WPFTools.FindVisualParent<CustomActionListEditor>(e.OriginalSource as DependencyObject);
            // Drop events also bubble up from nested editors. Only the innermost editor that
            // contains the drop target handles the drop.
            if (editor != this)
                return;

            if (e.Data.GetDataPresent(CustomActionDataObjectName))
            {
                if (e.Data.GetData(CustomActionDataObjectName) is DragPayload payload && payload.Items != null)
                {
                    // Holding the guard stops each Remove and Insert below from pushing a partial
                    // list. UpdateActionList pushes the final list once, at the end.
                    using (_Sync.Enter())
                    {
                        if (_HighlightedItem != null)
                        {
                            var index = Controller.Actions.IndexOf(_HighlightedItem);
                            if (index != -1)
                            {
                                newIndex = index;
                                if (_HighlightedItem.HighlightMode == ControllerImpl.DragHighlight.Bottom)
                                    newIndex++;
                            }
                        }

                        // Holding Ctrl copies the dragged items and leaves the source untouched.
                        // Otherwise the items are moved.
                        bool copy = (e.KeyStates & DragDropKeyStates.ControlKey) == DragDropKeyStates.ControlKey;

                        if (!copy)
                        {
                            // Each removed item before the target index shifts the target up by
                            // one, but only within the same editor. Example: in A,B,C,D with B
                            // dropped on the bottom of D, the target starts at 4, becomes 3 after
                            // B is removed, and B is inserted at 3, giving A,C,D,B.
                            var draggedItems = payload.Items.ToHashSet();

                            for (int i = 0; i < payload.Controller.Actions.Count; i++)
                            {
                                if (draggedItems.Contains(payload.Controller.Actions[i]))
                                {
                                    if (newIndex > i && payload.Controller == Controller)
                                        newIndex--;
                                    payload.Controller.Actions.RemoveAt(i--);
                                }
                            }
                        }

                        if (newIndex < 0)
                            newIndex = 0;
                        // After removals the index may point past the end, so it is clamped to
                        // Count, which appends.
                        if (newIndex >= Controller.Actions.Count)
                            newIndex = Controller.Actions.Count;

                        foreach (var item in payload.Items)
                        {
                            var newItem = item;
                            // Copies get a new wrapper around a shallow clone, so the original
                            // action objects are never shared between two list entries.
                            if (copy)
                                newItem = Controller.MakeActionWrapper(item.Action.ShallowClone());

                            Controller.Actions.Insert(newIndex++, newItem);
                        }

                        _HighlightedItem?.SetDragHighlight(ControllerImpl.DragHighlight.None);
                        _HighlightedItem = null;

                        UpdateActionList();
                        e.Handled = true;
                    }
                }
            }
        }

        private void itemList_DragOver(object sender, DragEventArgs e)
        {
            // Only hovering over a list item that holds a wrapper changes the marker. Elsewhere
            // the event is left unhandled.
            var item = WPFTools.FindVisualParent<ListBoxItem>((DependencyObject)e.OriginalSource);
            if (item == null)
                return;
            var itemWrapper = item.DataContext as ControllerImpl.ActionWrapper;
            if (itemWrapper == null)
                return;

            _DragCancelPending = 0;
            var pos = e.GetPosition(item);
            var offset = pos.Y;
            if (_HighlightedItem != itemWrapper)
                _HighlightedItem?.SetDragHighlight(ControllerImpl.DragHighlight.None);
            _HighlightedItem = itemWrapper;
            // The lower half of the item means insert after it. For example, with a 30-pixel item,
            // a pointer at Y = 20 exceeds 15 and shows Bottom.
            if (offset > item.ActualHeight / 2)
                itemWrapper.SetDragHighlight(ControllerImpl.DragHighlight.Bottom);
            else
                itemWrapper.SetDragHighlight(ControllerImpl.DragHighlight.Top);

            var modifiers = Keyboard.Modifiers;
            if ((modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                e.Effects = DragDropEffects.Copy;
            else
                e.Effects = DragDropEffects.Move;
            e.Handled = true;
        }

        private void itemList_DragLeave(object sender, DragEventArgs e)
        {
            // The marker is not cleared at once: a countdown is armed, and any DragEnter or
            // DragOver resets it to zero, so moving between items keeps the marker.
            _DragCancelPending = 4;
        }

        enum EditCommand
        {
            Delete,
            Copy,
            Paste,
            Skip
        }


        private void DoRunEditCommand(EditCommand cmd)
        {
            if (cmd == EditCommand.Skip)
            {
                // Skip toggles each selected item separately, so a mixed selection flips each
                // item's own state.
                foreach (var item in itemList.SelectedItems.OfType<ControllerImpl.ActionWrapper>())
                    item.ToggleSkipFlag();
            }
            else if (cmd == EditCommand.Copy)
            {
                try
                {
                    var list = new CustomActionList();
                    // Copy writes the selected actions as serialized XML text to the clipboard.
                    // Nothing is written when the selection is empty.
                    list.AddRange(itemList.SelectedItems.OfType<ControllerImpl.ActionWrapper>().Select(w => w.Action));
                    if (list.Count > 0)
                    {
                        var text = XmlTools.SaveObjectToString(list);
                        Clipboard.SetText(text);
                    }
                }
                catch (Exception ex)
                {
                    MessageDialogs.HandleException(ex);
                }
            }
            else if (cmd == EditCommand.Paste)
            {
                try
                {
                    var text = Clipboard.GetText();
                    var list = XmlTools.LoadObjectFromString<CustomActionList>(text);
                    // Pasted actions go before the selected item, in clipboard order, or at the
                    // end when nothing is selected. Example: with index 1 selected in A,B,C,
                    // pasting X,Y gives A,X,Y,B,C.
                    int index = itemList.SelectedIndex;
                    if (index == -1)
                        index = Controller.Actions.Count;

                    foreach (var action in list)
                        Controller.Actions.Insert(index++, Controller.MakeActionWrapper(action));
                }
                catch (Exception ex)
                {
                    MessageDialogs.HandleException(ex);
                }
            }
            else if (cmd == EditCommand.Delete)
            {
                // The selection is copied to an array first because removing items changes
                // SelectedItems during the loop.
                var items = itemList.SelectedItems.EnsureNotNull().OfType<ControllerImpl.ActionWrapper>().ToArray();

                foreach (var item in items)
                    Controller.Actions.Remove(item);

                if (items.Length == 0)
                    MessageDialogs.ShowWarning("Please select one or more actions.");
            }
        }

        private void RunEditCommand(EditCommand cmd)
        {
            // When the selected row is an external list whose nested editor has its own selection,
            // the command runs in that nested editor instead.
            if ((itemList.SelectedItem is ControllerImpl.ExternalActionListWrapper w) &&
                w.Editor != null && w.Editor.itemList.SelectedItems.Count > 0)
                w.Editor.DoRunEditCommand(cmd);
            else
                DoRunEditCommand(cmd);
        }

        private void Skip_Click(object sender, RoutedEventArgs e)
        {
            RunEditCommand(EditCommand.Skip);
        }

        private void itemList_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete)
                Delete_Click(sender, e);

            // Ctrl+Insert and Ctrl+C both copy, and Shift+Insert pastes, following the classic
            // clipboard key combinations.
            if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                switch (e.Key)
                {
                    case Key.Insert:
                    case Key.C: //Ctrl+C
                        Copy_Click(sender, e);
                        break;
                    case Key.V: //Ctrl+V
                        Paste_Click(sender, e);
                        break;
                }

            if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
                switch (e.Key)
                {
                    case Key.Insert: //Shift+Insert
                        Paste_Click(sender, e);
                        break;
                }
        }

        private void CreateActionList_Click(object sender, RoutedEventArgs e)
        {
            Controller.AddAction(new ExternalActionListReference());
        }

        private void FileSelector_MapPath(object sender, MapPathEventArgs e)
        {
            try
            {
                // Browsing starts from the resolved absolute path. A chosen file is turned back
                // into a path relative to BaseDirectory when one is set. If mapping fails, the
                // path is left as it was.
                if (e.Direction == PathMapDirection.TextBoxToBrowse)
                    e.Path = ResolveRelativePropertySheet(e.Path);
                else if (!string.IsNullOrEmpty(BaseDirectory))
                    e.Path = PathUtils.MakeRelativePath(BaseDirectory, e.Path, false);
            }
            catch
            {
            }
        }

        UnsavedFileManager ProvideUnsavedFileManager()
        {
            // The project context is looked up as a resource from the visual tree. Without one, no
            // unsaved-file store is available and callers treat null as absent.
            var mgr = TryFindResource("DravidorProjectContextProvider") as IProjectContextSource;
            var ctx = mgr?.GetMostRecentProjectContext();
            if (ctx == null)
                return null;
            return ctx.UnsavedFiles;
        }

        string ResolveRelativePropertySheet(string relativePath)
        {
            if (relativePath == null)
                return null;

            // Project variables are expanded only when the path contains $(. If no context is
            // found or expansion yields null, the text is kept unchanged.
            if (relativePath.Contains("$("))
            {
                var mgr = TryFindResource("DravidorProjectContextProvider") as IProjectContextSource;
                var ctx = mgr?.GetMostRecentProjectContext();

                relativePath = ((ProjectContext4)ctx)?.CommandTransformer?.ExpandVariables(relativePath) ?? relativePath;
            }

            // Relative results are combined with BaseDirectory. For example, with base C:\proj,
            // actions\a.xml becomes C:\proj\actions\a.xml. Without a base, the path is returned as
            // is.
            if (!PathUtils.IsAbsolutePath(relativePath) && !string.IsNullOrEmpty(BaseDirectory))
                return System.IO.Path.Combine(BaseDirectory, relativePath);

            return relativePath;
        }

        private void CreateNewActionList_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var w = (sender as FrameworkElement)?.DataContext as ControllerImpl.ExternalActionListWrapper;
                if (w == null)
                    throw new Exception("Invalid action list");
                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = Controller.CustomActionListFilter,
                    InitialDirectory = BaseDirectory
                };
                if (dlg.ShowDialog() == true)
                {
                    // An empty list file is created first, so that expanding the item right after
                    // can load it.
                    XmlTools.SaveObject(new ReusableCustomActionList(), dlg.FileName);
                    var map = new MapPathEventArgs
                    {
                        Direction = PathMapDirection.BrowseToTextBox,
                        Path = dlg.FileName
                    };
                    FileSelector_MapPath(this, map);
                    // Setting RelativePath may first prompt to save edits to the previously loaded
                    // file. Expanding then loads the new file.
                    w.RelativePath = map.Path;
                    w.IsExpanded = true;
                }
            }
            catch (Exception ex)
            {
                MessageDialogs.HandleException(ex);
            }
        }

        private void NestedEditor_Load(object sender, RoutedEventArgs e)
        {
            // Each nested editor, once loaded, registers itself on the wrapper it displays.
            // RunEditCommand and ClearSubSelection depend on this link.
            if (sender is CustomActionListEditor ed &&
                ed.DataContext is ControllerImpl.ExternalActionListWrapper wrapper)
                wrapper.Editor = ed;
        }

        private void itemList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var newSel = itemList.SelectedItems.OfType<ControllerImpl.ActionWrapper>().ToArray();
            // An unchanged selection is ignored. Otherwise, nested selections in both the old and
            // the new selected external lists are cleared, so a stale inner selection cannot take
            // over commands.
            if (newSel != null && _PreviousSelection != null && newSel.SequenceEqual(_PreviousSelection))
                return;

            ClearSubSelection(_PreviousSelection);
            _PreviousSelection = newSel;
            ClearSubSelection(_PreviousSelection);
        }

        private void ClearSubSelection(ControllerImpl.ActionWrapper[] sel)
        {
            if (sel == null)
                return;

            foreach (var w in sel.OfType<ControllerImpl.ExternalActionListWrapper>())
            {
                if (w.Editor != null)
                    w.Editor.itemList.SelectedItem = null;
            }
        }

        private void AddFileTransfer_Click(object sender, RoutedEventArgs e)
        {
            Controller.AddAction(new FileTransferAction
            {
                SourceHost = RemoteHostSettings.BuildMachineShortcut,
            });
        }

        private void AddDirectoryTransfer_Click(object sender, RoutedEventArgs e)
        {
            Controller.AddAction(new SourceTransferAction
            {
                FileMasks = new List<string> { "*" },
                RemoteHost = RemoteHostSettings.BuildMachineShortcut,
            });
        }

        private void AddLegacyDirectoryTransfer_Click(object sender, RoutedEventArgs e)
        {
            Controller.AddAction(new DirectoryTransferAction
            {
                SourceHost = RemoteHostSettings.BuildMachineShortcut,
            });
        }

        private void itemList_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _StartPoint = default(Point);
        }

        private void itemList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            bool startDrag = true;
            // The walk goes up from the clicked element to the ListBox. Presses on text boxes,
            // expanders, buttons, combo boxes or toggle buttons inside an item clear the start
            // point, so those controls work normally instead of starting a drag.
            for (var parent = e.OriginalSource as DependencyObject; parent != null; parent = VisualTreeHelper.GetParent(parent))
            {
                if (parent is ListBox)
                    break;
                if (parent is TextBox || parent is Expander || parent is Button || parent is ComboBox || parent is System.Windows.Controls.Primitives.ToggleButton)
                {
                    startDrag = false;
                    break;
                }
            }
            if (startDrag)
                _StartPoint = e.GetPosition(null);
            else
                _StartPoint = default(Point);
        }

        private void AddSetVar_Click(object sender, RoutedEventArgs e)
        {
            Controller.AddAction(new SetVariableFromCommandAction
            {
                RemoteHost = RemoteHostSettings.BuildMachineShortcut,
                RegularExpression = "(.*)",
            });
        }

        private void AddRunAndroidCommand_Click(object sender, RoutedEventArgs e)
        {
            Controller.AddAction(new AndroidCommandLineAction());
        }

        private void AddTransferAndroidFile_Click(object sender, RoutedEventArgs e)
        {
            Controller.AddAction(new AndroidFileTransferAction());
        }

        private void AddAndroidSourceTransferAction_Click(object sender, RoutedEventArgs e)
        {
            Controller.AddAction(new AndroidSourceTransferAction());
        }

        private void AddAndroidDirectoryTransferAction_Click(object sender, RoutedEventArgs e)
        {
            Controller.AddAction(new AndroidDirectoryTransferAction());
        }

        private void CustomActionItem_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            ((sender as FrameworkElement)?.DataContext as ControllerImpl.ActionWrapper)?.ToggleExpanded();
        }

        private void AddDelay_Click(object sender, RoutedEventArgs e)
        {
            Controller.AddAction(new DelayAction());
        }

        private void AddScript_Click(object sender, RoutedEventArgs e)
        {
            Controller.AddAction(new ScriptAction
            {
                RemoteHost = RemoteHostSettings.BuildMachineShortcut,
                ScriptFileContents = "#!/bin/sh\r\n"
            });
        }

        /// <summary>
        /// Drag data: the controller the items were dragged from, and the wrappers in selection
        /// order.
        /// </summary>
        public class DragPayload
        {
            public readonly CustomActionListEditor.ControllerImpl Controller;
            public readonly CustomActionListEditor.ControllerImpl.ActionWrapper[] Items;

            public DragPayload(CustomActionListEditor.ControllerImpl controller, CustomActionListEditor.ControllerImpl.ActionWrapper[] items)
            {
                Controller = controller;
                Items = items;
            }
        }
    }
}
