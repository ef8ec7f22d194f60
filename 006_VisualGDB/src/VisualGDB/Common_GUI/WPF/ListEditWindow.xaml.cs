using System.Windows;
using VelmeNex.WPF.FilesAndLists;

namespace VisualGDB.Common_GUI.WPF
{
	/// <summary>
	/// A dialog that shows a separated list as editable rows.
	/// </summary>
	public partial class ListEditWindow : Window
	{
		public ListEditWindow()
		{
			InitializeComponent();
		}

		private void OK_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
		}

		/// <summary>
		/// Returns the edited items, or null when the dialog is cancelled. An emptied list comes back
		/// as an empty array.
		/// </summary>
		public static string[] Run(string title, ExpandableListEditor.ListType type, string[] items, char separator)
		{
			var wnd = new ListEditWindow { Title = title };
			// Type and Separator must be set before Array and IsExpanded, which build the rows.
			wnd.editor.Type = type;
			wnd.editor.Separator = separator;
			wnd.editor.Array = new ExpandableListEditor.ArrayWrapper(items);
			wnd.editor.IsExpanded = true;
			if (wnd.ShowDialog() != true)
				return null;
			return wnd.editor.Array?.Data ?? new string[0];
		}

		public static string[] RunForSimpleList(string title, string[] items, char separator)
		{
			return Run(title, ExpandableListEditor.ListType.String, items, separator);
		}
	}
}
