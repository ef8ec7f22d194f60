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

		/// <summary>
		/// Draws the box in the regular window colors instead of the IDE theme's, for hosts such
		/// as the project properties window that are not themed.
		/// </summary>
		public void ApplyRegularWindowsColors()
		{
			Background = SystemColors.WindowBrush;
			Foreground = SystemColors.WindowTextBrush;
			BorderBrush = SystemColors.ActiveBorderBrush;
		}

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
