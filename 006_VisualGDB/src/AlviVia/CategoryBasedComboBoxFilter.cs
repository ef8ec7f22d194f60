/*
 * Contracts for a list of named filters, each with an icon, an indent level and an on, off or null
 * state, grouped with a summary text and shared commands.
 */
using System.Diagnostics.Contracts;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;


namespace AlviVia
{
	public interface ICategoryBasedFilter
	{
		string Name { get; }
		bool? IsEnabled { get; set; }
		object Icon { get; }
		int Indent { get; }
		/// <summary>
		/// SetEnabled takes a plain bool, so it can set only on or off, while the IsEnabled
		/// property can also hold null.
		/// </summary>
		void SetEnabled(bool value, bool isExplicit = false);
	}

	public interface ICategoryBasedFilterCollection
	{
		ICategoryBasedFilter[] Filters { get; }
		string Summary { get; }
		ICommand[] GlobalCommands { get; }
	}
}
