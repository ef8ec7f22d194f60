using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace AlviVia
{
	/// <summary>
	/// A combo box whose list items can be deleted: pressing Delete on an item of the open list
	/// passes that item to CustomDeleteHandler. Without a handler, Delete does nothing special.
	/// </summary>
	public class AdvancedComboBox : ComboBox
	{
		public event Action<object> CustomDeleteHandler;

		protected override void OnPreviewKeyDown(KeyEventArgs e)
		{
			if (e.Key == Key.Delete && IsDropDownOpen && CustomDeleteHandler != null && Keyboard.FocusedElement is ComboBoxItem container)
			{
				var item = ItemContainerGenerator.ItemFromContainer(container);
				if (item != null && item != DependencyProperty.UnsetValue)
				{
					CustomDeleteHandler(item);
					e.Handled = true;
					return;
				}
			}
			base.OnPreviewKeyDown(e);
		}
	}
}
