/*
 * Modal dialog for picking Mbed platforms. A small controller carrying the root directory, the
 * platforms already chosen and a filter string becomes the data context, and after the dialog
 * closes the caller reads the IDs of checked entries from the target selector.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using VelmeNex.WPF.Basics;
using VisualGDB.GUI.WPF;

namespace VisualGDB.Common_GUI.WPF
{
	public partial class MbedPlatformsWindow : Window
	{
		public class ControllerImpl : NotifyPropertyChangedImpl
		{
			public string RootDirectory { get; }
			public string[] ExistingPlatforms { get; }
			public ControllerImpl(string rootDirectory, string[] existingPlatforms)
			{
				RootDirectory = rootDirectory;
				ExistingPlatforms = existingPlatforms;
			}

			public string Filter
			{
				get { return _Filter; }
				set
				{
					_Filter = value;
					OnPropertyChanged("Filter");
				}
			} string _Filter;
		}

		public MbedPlatformsWindow(string rootDirectory, string[] existingPlatforms)
		{
			InitializeComponent();
			AdvancedMessageBox.FixWindowParent(this);
			this.DataContext = new ControllerImpl(rootDirectory, existingPlatforms);
		}

		public string[] CheckedPlatforms
		{
			get
			{
				// Returns the IDs of checked targets in the selector's order, or an empty array
				// when none are checked.
				return targetSelector.Controller.AllTargets.Where(t => t.IsChecked).Select(t => t.ID).ToArray();
			}
		}

		private void Cancel_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = false;
		}

		private void OKClick(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
		}
	}
}
