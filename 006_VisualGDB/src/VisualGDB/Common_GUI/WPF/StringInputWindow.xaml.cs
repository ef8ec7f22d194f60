/*
 * Asks the user for one string in a modal dialog that shows a caller-supplied title, prompt and
 * label. It returns the edited text, or null when the dialog is not confirmed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

using VisualGDB.GUI.WPF;

namespace VisualGDB.Common_GUI.WPF
{
	/// <summary>
	/// Interaction logic for StringInputWindow.xaml
	/// </summary>
	public partial class StringInputWindow : Window
	{
		public StringInputWindow()
		{
			InitializeComponent();
			AdvancedMessageBox.FixWindowParent(this);
		}

		public static string Run(string title, string prompt, string label, string initialValue = "")
		{
			var wnd = new StringInputWindow { Title = title };
			wnd.txtLabel.Text = label;
			wnd.txtPrompt.Text = prompt;
			wnd.txtValue.Text = initialValue;

			// Only an explicit true counts as confirmation, so a false or null result falls
			// through to returning null.
			if (HostHelpers.ShowWindowDialog(wnd) == true)
				return wnd.txtValue.Text;

			// Null on cancel lets callers tell cancellation apart from a confirmed empty string.
			return null;
		}
	}
}
