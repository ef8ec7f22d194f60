using System.Windows;
using System.Windows.Controls;
using GalleRio.CppEngine;

namespace VisualGDB.WPF.SourceBars
{
	/// <summary>
	/// Selects one of the templates for rendering the top bars in Intellisense etc.
	/// </summary>
	public class TopSourceBarTemplateSelector : DataTemplateSelector
	{
		/// <summary>
		/// The data template used for rendering <see cref="IHeaderDiscoveryBarModel"/> instances.
		/// </summary>
		public DataTemplate HeaderDiscoveryTemplate { get; set; }

		/// <summary>
		/// The data template used for rendering <see cref="IntelliSenseSetupProgressObject"/> instances.
		/// </summary>
		public DataTemplate SetupProgressTemplate { get; set; }

		/// <summary>
		/// The data template used for rendering <see cref="IBasicTopBarFixModel"/> instances.
		/// </summary>
		public DataTemplate BasicFixTemplate { get; set; }

		/// <summary>
		/// The data template used for rendering <see cref="IAdvancedTopBarFixModel"/> instances.
		/// </summary>
		public DataTemplate AdvancedFixTemplate { get; set; }

		/// <summary>
		/// The data template used for rendering IDeclarationSearchBarModel instances.
		/// </summary>
		public DataTemplate DeclarationSearchTemplate { get; set; }

		/// <summary>
		/// Selets one of the templates configured via properties of this class.
		/// </summary>
		public override DataTemplate SelectTemplate(object item, DependencyObject container)
		{
			// Checks run in this order, so an item implementing several interfaces gets the first
			// match; a basic fix that is also advanced uses BasicFixTemplate.
			if (item is IntelliSenseSetupProgressObject)
				return SetupProgressTemplate;

			if (item is IHeaderDiscoveryBarModel)
				return HeaderDiscoveryTemplate;

			if (item is IBasicTopBarFixModel)
				return BasicFixTemplate;

			if (item is IAdvancedTopBarFixModel)
				return AdvancedFixTemplate;

			if (item is IDeclarationSearchBarModel)
				return DeclarationSearchTemplate;

			// Unmatched items fall back to the base selector, so no template is chosen by this
			// class.
			return base.SelectTemplate(item, container);
		}
	}
}
