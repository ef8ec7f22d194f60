using System;
using System.Windows.Controls;
using GalleRio.GUI;

namespace VisualGDB.VSPackage
{
    /// <summary>
    /// Content of the tree browser tool window: a tree of the items the browser was asked to show,
    /// with a busy line while a load is in progress.
    /// </summary>
    public class TreeBrowserModel : UserControl, IToolWindowBase
    {
        private readonly TreeView tree = new TreeView();
        private readonly TextBlock status = new TextBlock { Text = "Loading...", Visibility = System.Windows.Visibility.Collapsed };
        private bool disabled;

        public event EventHandler<TitleChangedEventArgs> TitleChanged;

        public TreeBrowserModel()
        {
            DockPanel panel = new DockPanel();
            DockPanel.SetDock(status, Dock.Top);
            panel.Children.Add(status);
            panel.Children.Add(tree);
            Content = panel;
        }

        /// <summary>The tree shown in the window; callers fill its Items.</summary>
        public TreeView Tree => tree;

        /// <summary>False once the window has been disabled (the package unloading).</summary>
        bool IToolWindowBase.IsEnabled => !disabled;

        /// <summary>Sets the window title and tells the hosting pane about it.</summary>
        public void SetTitle(string title)
        {
            TitleChanged?.Invoke(this, new TitleChangedEventArgs { NewText = title });
        }

        public void OnToolWindowActivating()
        {
            tree.Focus();
        }

        /// <summary>Marks the window disabled; only a flag is touched, so any thread may call it.</summary>
        public void OnWindowDisablingFromArbitraryThread()
        {
            disabled = true;
        }

        public void OnShownViaMenuCommand()
        {
            tree.Focus();
        }

        /// <summary>A closed window drops what it showed.</summary>
        public void OnToolWindowClosed()
        {
            tree.Items.Clear();
        }

        public void OnToolWindowVisibilityChanged(bool isVisible)
        {
            tree.IsEnabled = isVisible && !disabled;
        }

        /// <summary>Shows or hides the busy line.</summary>
        public void SetLoadInProgressStatus(bool loadInProgress)
        {
            Dispatcher.BeginInvoke(new Action(() => status.Visibility = loadInProgress ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed));
        }
    }
}
