using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace VisualGDB.Add_In.Tool_Windows.WPF
{
	/// <summary>
	/// The popup of a coverage annotation over a function with several variants (e.g. template
	/// instances): its DataContext is the list of the variants' coverage entries, shown one per
	/// row with the function name, how often it was called and how many of its lines ran.
	/// </summary>
	public class CoveredFunctionListViewControl : UserControl
	{
		public CoveredFunctionListViewControl()
		{
			var view = new GridView();
			view.Columns.Add(MakeColumn("Function", "Name", 300));
			view.Columns.Add(MakeColumn("Calls", "CallCount", 70));
			view.Columns.Add(MakeColumn("Lines covered", "LineCoverage.Covered", 90));
			view.Columns.Add(MakeColumn("Lines", "LineCoverage.Total", 60));

			var list = new ListView { View = view, MaxHeight = 300 };
			list.SetBinding(ItemsControl.ItemsSourceProperty, new Binding());
			Content = list;
		}

		static GridViewColumn MakeColumn(string header, string path, double width)
		{
			return new GridViewColumn { Header = header, Width = width, DisplayMemberBinding = new Binding(path) };
		}
	}
}
