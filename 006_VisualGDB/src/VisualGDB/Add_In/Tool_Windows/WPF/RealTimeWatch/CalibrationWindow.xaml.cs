/*
 * Modal dialog whose two buttons set DialogResult to true or false. Setting DialogResult closes a
 * window opened with ShowDialog and returns that value.
 */
using System.Windows;
using System.Windows.Controls;

namespace VisualGDB.Add_In.Tool_Windows.WPF.RealTimeWatch
{
    /// <summary>
    /// Interaction logic for CalibrationWindow.xaml
    /// </summary>
    public partial class CalibrationWindow : Window
    {
        public CalibrationWindow()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
