using System.Windows.Controls;
using System.Windows.Data;

namespace VisualGDB.Common_GUI.WPF
{
	/// <summary>
	/// Editor of the settings kept per remote machine (one row per machine). Its DataContext is
	/// the collection of host settings being edited; rows can be edited and removed, and the
	/// columns are the public properties of the row objects.
	/// </summary>
	public class PerHostSettingsEditor : UserControl
	{
		public PerHostSettingsEditor()
		{
			var grid = new DataGrid
			{
				AutoGenerateColumns = true,
				CanUserAddRows = false,
				CanUserDeleteRows = true,
				HeadersVisibility = DataGridHeadersVisibility.Column,
			};
			grid.SetBinding(ItemsControl.ItemsSourceProperty, new Binding());
			Content = grid;
		}
	}
}
