using System.Windows;

namespace SmarTTY.GUI
{
	/// <summary>Asks for user@host and a password to connect without saving the connection.</summary>
	public partial class QuickConnectionWindow : Window
	{
		public QuickConnectionWindow()
		{
			InitializeComponent();
			Loaded += (s, e) => txtMachine.Focus();
		}

		void Connect_Click(object sender, RoutedEventArgs e)
		{
			if (string.IsNullOrWhiteSpace(txtMachine.Text))
			{
				MessageBoxes.Error("Please enter the machine as user@host.");
				return;
			}
			DialogResult = true;
		}
	}
}
