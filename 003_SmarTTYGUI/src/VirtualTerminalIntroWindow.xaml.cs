/*
 * Modal dialog that asks whether to use the smart terminal or the normal one. Smart ends it with
 * DialogResult true and Normal with false. The window applies the theme from the settings once its
 * components are built.
 */
using System.Windows;
using System.Windows.Controls;
using VisualTTY;
using SmarTTY.Properties;

namespace SmarTTY.GUI
{
    /// <summary>
    /// Interaction logic for VirtualTerminalIntroWindow.xaml
    /// </summary>
    public partial class VirtualTerminalIntroWindow : Window
    {
        private ResourceDictionary _ThemeDictionary;

        public VirtualTerminalIntroWindow(GlobalSettings settings)
        {
            InitializeComponent();
            MainWindow.ApplyTheme(this, settings.Theme, ref _ThemeDictionary);
        }

        private void Smart_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        private void Normal_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
