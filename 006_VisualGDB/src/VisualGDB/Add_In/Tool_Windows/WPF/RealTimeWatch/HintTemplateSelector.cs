/*
 * Picks FloatingHintTemplate for BasicFloatingHint items and an empty DataTemplate for anything
 * else, so other content renders nothing.
 */
using System.Windows;
using System.Windows.Controls;

namespace VisualGDB.Add_In.Tool_Windows.WPF.RealTimeWatch
{
	public class HintTemplateSelector : DataTemplateSelector
	{
		public DataTemplate FloatingHintTemplate { get; set; }

		public override DataTemplate SelectTemplate(object item, DependencyObject container)
		{
			if (item is BasicFloatingHint)
				return FloatingHintTemplate;

			return new DataTemplate();
		}
	}
}
