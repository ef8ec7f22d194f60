/*
 * Toggles the global QuickDebugPreset.InterceptNormalDebugging flag. The constructor shows its
 * current value in two radio buttons, and the OK handler writes it back as true only when
 * rbQuickDebug is checked.
 */
using System.Windows;
using VisualGDB.GUI.WPF;

namespace VisualGDB.Common_GUI.WPF.QuickDebug
{
    /// <summary>
    /// Interaction logic for GlobalQuickDebugSettingsWindow.xaml
    /// </summary>
    public partial class GlobalQuickDebugSettingsWindow : Window
    {
        public GlobalQuickDebugSettingsWindow()
        {
            InitializeComponent();
            AdvancedMessageBox.FixWindowParent(this);

            if (VisualGDB.Add_In.QuickDebugPreset.InterceptNormalDebugging)
                rbQuickDebug.IsChecked = true;
            else
                rbProject.IsChecked = true;

        }
        private void OKCancelBar_OKClicked(object sender, OKCancelBar.CancellableEventArgs e)
        {
            VisualGDB.Add_In.QuickDebugPreset.InterceptNormalDebugging = rbQuickDebug.IsChecked == true;
        }
    }
}
