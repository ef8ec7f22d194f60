/*
 * Lets code ask any combo-box-style control whether it is editable.
 */
using System.Windows;
using System.Windows.Controls;

namespace AlviVia
{
	public interface IComboBoxLikeControl
	{
		bool IsEditable { get; }
	}

}
