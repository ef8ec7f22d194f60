using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace VisualGDB.Common_GUI.WPF
{
	/// <summary>
	/// The "Add New Item" dialog of the project tree: the user picks one of the offered item kinds
	/// (a target, a library, a test project, a file, a wizard), a name and a folder. The name starts
	/// as a free name derived from the item's file name base.
	/// </summary>
	public partial class AddNewProjectItemWindow : Window
	{
		/// <summary>The kinds of items the dialog offers.</summary>
		public enum ItemType
		{
			Executable,
			StaticLibrary,
			SharedLibrary,
			UnitTest,
			GenericFile,
			ArduinoFile,
			CustomWizard,
		}

		/// <summary>One entry of the list; Tag is what the caller acts on once it is chosen.</summary>
		public class Item
		{
			public string Name { get; set; }
			public ItemType Type { get; set; }
			/// <summary>The name (with extension for files) the suggested item name is made from.</summary>
			public string FileNameBase { get; set; }
			public object Tag { get; set; }
			public ImageSource CustomIconSource { get; set; }

			public string TypeText
			{
				get
				{
					switch (Type)
					{
						case ItemType.Executable: return "Executable";
						case ItemType.StaticLibrary: return "Static library";
						case ItemType.SharedLibrary: return "Shared library";
						case ItemType.UnitTest: return "Unit test project";
						case ItemType.ArduinoFile: return "Sketch file";
						case ItemType.CustomWizard: return "Wizard";
						default: return "File";
					}
				}
			}

			public override string ToString() => Name;
		}

		/// <summary>The choice made; a cancelled dialog gives the default value, with a null Item.</summary>
		public struct RunResult
		{
			public Item Item;
			/// <summary>The folder the item goes to.</summary>
			public string Location;
			/// <summary>The name the user entered.</summary>
			public string FinalName;
		}

		/// <summary>What the dialog asks of the project it adds to.</summary>
		public interface INewProjectWindowItemCallbacks
		{
			/// <summary>A name made from <paramref name="baseName"/> that is not yet taken in <paramref name="directory"/>.</summary>
			string GetUniqueItemName(string directory, string baseName);

			/// <summary>Lets the user pick a folder; null when cancelled.</summary>
			string BrowseForFolder(string currentFolder);
		}

		readonly INewProjectWindowItemCallbacks _Callbacks;
		// The name last suggested; a name the user typed over is kept when the selection changes.
		string _SuggestedName;

		public AddNewProjectItemWindow()
		{
			InitializeComponent();
		}

		AddNewProjectItemWindow(Item[] items, string location, INewProjectWindowItemCallbacks callbacks) : this()
		{
			_Callbacks = callbacks;
			txtLocation.Text = location ?? "";
			lstItems.ItemsSource = items ?? new Item[0];
			if (lstItems.Items.Count > 0)
				lstItems.SelectedIndex = 0;
		}

		/// <summary>
		/// Shows the dialog and returns the chosen item, folder and name; default(RunResult) when it
		/// is cancelled or nothing is offered.
		/// </summary>
		public static RunResult Run(Item[] items, string location, INewProjectWindowItemCallbacks callbacks)
		{
			if (items == null || items.Length == 0)
				return default(RunResult);

			var wnd = new AddNewProjectItemWindow(items, location, callbacks);
			if (wnd.ShowDialog() != true)
				return default(RunResult);

			return new RunResult
			{
				Item = (Item)wnd.lstItems.SelectedItem,
				Location = wnd.txtLocation.Text.Trim(),
				FinalName = wnd.txtName.Text.Trim(),
			};
		}

		void Items_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			var item = lstItems.SelectedItem as Item;
			btnOK.IsEnabled = item != null;
			if (item == null)
				return;

			if (string.IsNullOrEmpty(txtName.Text) || txtName.Text == _SuggestedName)
			{
				string name = item.FileNameBase ?? item.Name ?? "";
				try
				{
					if (_Callbacks != null && Directory.Exists(txtLocation.Text))
						name = _Callbacks.GetUniqueItemName(txtLocation.Text, name) ?? name;
				}
				catch (Exception ex)
				{
					MessageBox.Show(this, ex.Message, "Add New Item", MessageBoxButton.OK, MessageBoxImage.Warning);
				}
				_SuggestedName = name;
				txtName.Text = name;
			}
		}

		void Items_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			if (lstItems.SelectedItem != null)
				OK_Click(sender, e);
		}

		void Browse_Click(object sender, RoutedEventArgs e)
		{
			string folder = _Callbacks?.BrowseForFolder(txtLocation.Text);
			if (folder != null)
				txtLocation.Text = folder;
		}

		void OK_Click(object sender, RoutedEventArgs e)
		{
			string name = txtName.Text.Trim();
			if (lstItems.SelectedItem == null)
				return;
			if (name == "" || name.IndexOfAny(Path.GetInvalidFileNameChars().Where(c => c != '/' && c != '\\').ToArray()) >= 0)
			{
				MessageBox.Show(this, "Please enter a valid name.", "Add New Item", MessageBoxButton.OK, MessageBoxImage.Warning);
				return;
			}
			if (txtLocation.Text.Trim() == "")
			{
				MessageBox.Show(this, "Please specify the location.", "Add New Item", MessageBoxButton.OK, MessageBoxImage.Warning);
				return;
			}
			DialogResult = true;
		}
	}
}
