/*
 * Dialog that asks for a new folder name. Ask shows the given prefix, fills in "NewFolder" already
 * selected, and returns the entered text, or null unless the dialog result is true.
 */
using System.Windows;
using System.Windows.Controls;
using VisualGDB.GUI.WPF;

namespace VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF
{
	/// <summary>
	/// Interaction logic for NewFolderWindow.xaml
	/// </summary>
	public partial class NewFolderWindow : Window
	{
		public NewFolderWindow()
		{
			InitializeComponent();
			AdvancedMessageBox.FixWindowParent(this);
		}

		public static string Ask(string prefix)
		{
			var wnd = new NewFolderWindow();
			wnd.txtMain.Text = "NewFolder";
			wnd.txtMain.SelectAll();
			wnd.tbPrefix.Text = prefix;
			if (HostHelpers.ShowWindowDialog(wnd) != true)
				return null;
			return wnd.txtMain.Text;
		}
	}
}
