/*
 * Filter contracts for the Code Explorer: a controller adds drop-down categories to a base filter
 * controller, and each filter has a name, an icon and an indent.
 */
using System.ComponentModel;
using System.Windows.Input;
using VelmeNex.WPF.SmartTextEditors;


namespace VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer
{
	public interface ICodeExplorerFilterController : IFilterController, INotifyPropertyChanged
	{
		ICodeExplorerFilterCollection DropDownCategories { get; }
	}

	public interface ICodeExplorerFilterCollection
	{
		ICodeExplorerFilter[] Filters { get; }
		string Summary { get; }
		ICommand[] GlobalCommands { get; }
	}

	public interface ICodeExplorerFilter
	{
		string Name { get; }
		/// <summary>
		/// The nullable bool allows a third state, null, besides on and off, while SetEnabled only
		/// takes a plain bool.
		/// </summary>
		bool? IsEnabled { get; set; }
		GlobalSymbolIcon Icon { get; }
		int Indent { get; }
		void SetEnabled(bool value, bool isExplicit = false);
	}

}
