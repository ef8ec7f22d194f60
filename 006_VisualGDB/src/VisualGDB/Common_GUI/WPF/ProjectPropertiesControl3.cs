using System.Windows;
using System.Windows.Controls;
using VisualGDB.Common_GUI.Configuration_editors;

namespace VisualGDB.Common_GUI.WPF
{
	/// <summary>
	/// The view of a project's settings in the settings designer and the settings file editor: it
	/// shows the edit model it is given (the pages of the project's properties), which the designer
	/// saves and checks for unsaved changes.
	/// </summary>
	internal class ProjectPropertiesControl3 : UserControl
	{
		readonly ContentPresenter _Pages = new ContentPresenter();
		readonly TextBlock _Status = new TextBlock { Margin = new Thickness(4), Text = "Loading the project settings..." };
		ProjectPropertiesEditModel _Model;

		public ProjectPropertiesControl3()
		{
			var panel = new DockPanel();
			DockPanel.SetDock(_Status, Dock.Top);
			panel.Children.Add(_Status);
			panel.Children.Add(_Pages);
			Content = panel;
		}

		/// <summary>The edited settings; null until the designer loads them.</summary>
		public ProjectPropertiesEditModel Model
		{
			get { return _Model; }
			set
			{
				_Model = value;
				DataContext = value;
				_Pages.Content = value;
				_Status.Visibility = value == null ? Visibility.Visible : Visibility.Collapsed;
			}
		}
	}
}
