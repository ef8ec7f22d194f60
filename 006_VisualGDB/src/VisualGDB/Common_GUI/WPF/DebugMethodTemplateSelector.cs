/*
 * Picks a WPF data template for debug-method list entries: a device item gets Device when it is
 * rendered inside a ComboBoxItem and SelectedDevice everywhere else, such as in the closed box;
 * every other item gets Method.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace VisualGDB.Common_GUI.WPF
{
	public class DebugMethodTemplateSelector : DataTemplateSelector
	{
		public DataTemplate Device { get; set; }
		public DataTemplate Method { get; set; }
		public DataTemplate SelectedDevice { get; set; }

		public override DataTemplate SelectTemplate(object item, DependencyObject container)
		{
			bool insideComboBoxItem = false;
			for (DependencyObject obj = container; obj != null; obj = VisualTreeHelper.GetParent(obj))
			{
				if (obj is ComboBoxItem)
				{
					insideComboBoxItem = true;
					break;
				}
			}

			if (item is DebugMethodSettingsControl.Controller.DeviceItem)
				return insideComboBoxItem ? Device : SelectedDevice;

			return Method;
		}
	}
}
