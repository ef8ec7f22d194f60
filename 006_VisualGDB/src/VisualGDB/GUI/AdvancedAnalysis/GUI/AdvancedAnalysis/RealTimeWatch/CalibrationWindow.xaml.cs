/*
 * A modal dialog with two click handlers: the first closes it with a true DialogResult and the
 * second closes it with false.
 */
using System.Windows;
using System.Windows.Controls;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch
{
	public partial class CalibrationWindow : Window
	{
		public CalibrationWindow()
		{
			InitializeComponent();
		}

		private void Button_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
		}

		private void Button_Click_1(object sender, RoutedEventArgs e)
		{
			DialogResult = false;
		}
	}
}
