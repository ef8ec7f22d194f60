/*
 * A window that displays a FastColorizedLog bound as its DataContext. Run shows a new instance
 * through HostHelpers.ShowWindowDialog, and the constructor fixes the window parent through
 * AdvancedMessageBox.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace VisualGDB.Add_In.Tool_Windows.WPF
{
	/// <summary>
	/// Interaction logic for SimpleErrorDetailWindow.xaml
	/// </summary>
	public partial class SimpleErrorDetailWindow : Window
	{
		public SimpleErrorDetailWindow()
		{
			InitializeComponent();
			VisualGDB.GUI.WPF.AdvancedMessageBox.FixWindowParent(this);
		}

		private void Close_Click(object sender, RoutedEventArgs e)
		{
			this.Close();
		}

		public static void Run(VisualGDB.Common_GUI.WPF.FastColorizedLog log)
		{
			HostHelpers.ShowWindowDialog(new SimpleErrorDetailWindow() { DataContext = log });
		}
	}
}
