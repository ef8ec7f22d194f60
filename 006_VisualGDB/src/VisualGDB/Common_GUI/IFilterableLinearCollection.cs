/*
 * A filter controller that exposes the items passing the filter as an array, with property-change
 * notification.
 */
using System.ComponentModel;
using VelmeNex.WPF.SmartTextEditors;

namespace VisualGDB.Common_GUI
{
	public interface IFilterableLinearCollection<Ty> : IFilterController, INotifyPropertyChanged
	{
		Ty[] FilteredItems { get; }
	}
}
