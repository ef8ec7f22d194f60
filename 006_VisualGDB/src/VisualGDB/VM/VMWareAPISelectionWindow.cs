/*
 * Shows a modal dialog that asks how VMware access should be set up: manually or through the REST
 * API. Run shows the window. Each choice button records its mode in a field and closes the window,
 * and Run then returns that mode. The help button only opens help and leaves the window open.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using VisualGDB.Utils;

namespace VisualGDB.VM
{
    /// <summary>
    /// Interaction logic for VMWareAPISelectionWindow.xaml
    /// </summary>
    public partial class VMWareAPISelectionWindow : Window
    {
        public enum VMWareSetupMode { Manual, RESTAPI };

        /// <summary>
        /// The field stays null unless a choice button was pressed, which is how Run tells a choice
        /// apart from a plain close.
        /// </summary>
        VMWareSetupMode? _Mode;

        public VMWareAPISelectionWindow()
        {
            InitializeComponent();
            VisualGDB.GUI.WPF.AdvancedMessageBox.FixWindowParent(this);
        }

        public static VMWareSetupMode Run()
        {
            var w = new VMWareAPISelectionWindow();
            HostHelpers.ShowWindowDialog(w);
            if (w._Mode.HasValue)
                return w._Mode.Value;
            // Closing the window without making a choice throws OperationCanceledException, so
            // callers must handle it.
            throw new OperationCanceledException();
        }

        private void ConfigureManually_Click(object sender, RoutedEventArgs e)
        {
            _Mode = VMWareSetupMode.Manual;
            Close();
        }

        private void UseREST_Click(object sender, RoutedEventArgs e)
        {
            _Mode = VMWareSetupMode.RESTAPI;
            Close();
        }

        private void ShowHelp_Click(object sender, RoutedEventArgs e)
        {
            HelpLauncher.OpenHelp(HelpLauncher.HelpTopic.VMWareHelp);
        }
    }
}
