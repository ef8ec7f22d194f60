/*
 * Defines a simple hint payload, a main text plus an italic line that may be null, and a template
 * selector that returns the configured template for that payload and a new empty DataTemplate for
 * every other item.
 */
using System.Windows;
using System.Windows.Controls;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch
{
	public class BasicFloatingHint
	{
		public BasicFloatingHint(string text, string italicText)
		{
			Text = text;
			ItalicText = italicText;
		}

		public string Text { get; set; }
		public string ItalicText { get; set; }
	}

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
