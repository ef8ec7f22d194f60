/*
 * Shows a dialog where the user chooses whether normal debugging is intercepted by the quick-debug
 * preset. The constructor loads the shared static QuickDebugPreset.InterceptNormalDebugging flag
 * into one of two radio buttons. Only the OK handler writes the flag back, so cancelling leaves it
 * unchanged.
 */
using System.Windows;
using System.Windows.Controls;
using VisualGDB.Add_In;
using BSPEngine;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.AdvancedProjectHelpers;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend;
using static VisualGDB.Backend.AdvancedProjectHelpers.StructuredPropertyPages;
using ZalmeZa.Commands;
using VisualGDB.Common_GUI.WPF;

namespace VisualGDB.Common_GUI.WPF
{
    /// <summary>
    /// Interaction logic for GlobalQuickDebugSettingsWindow.xaml
    /// </summary>
    public partial class GlobalQuickDebugSettingsWindow : Window
    {
        public GlobalQuickDebugSettingsWindow()
        {
            InitializeComponent();
            VisualGDB.GUI.WPF.AdvancedMessageBox.FixWindowParent(this);

            if (VisualGDB.Add_In.QuickDebugPreset.InterceptNormalDebugging)
                rbQuickDebug.IsChecked = true;
            else
                rbProject.IsChecked = true;
        }

        private void OKCancelBar_OKClicked(object sender, OKCancelBar.CancellableEventArgs e)
        {
            // A null IsChecked counts as false, so the flag is set only when the quick-debug
            // option is explicitly checked.
            VisualGDB.Add_In.QuickDebugPreset.InterceptNormalDebugging = rbQuickDebug.IsChecked ?? false;
        }
    }
}
