using System.Windows;
using System.Windows.Controls;

namespace VisualGDB.WPF.SourceBars
{
	/// <summary>
	/// Selects one of the templates for rendering the controls on the top bars.
	/// </summary>
	public class TopSourceBarControlSelector : DataTemplateSelector
	{
		/// <summary>
		/// The data template used for rendering <see cref="GalleRio.CppEngine.ITopBarButton"/> instances.
		/// </summary>
		public DataTemplate ButtonTemplate { get; set; }

		/// <summary>
		/// Selects one of the templates configured via properties of this class.
		/// </summary>
		public override DataTemplate SelectTemplate(object item, DependencyObject container)
		{
			// Every item gets ButtonTemplate regardless of type, so this selector assumes only
			// ITopBarButton instances are bound.
			return ButtonTemplate;
		}
	}
}
