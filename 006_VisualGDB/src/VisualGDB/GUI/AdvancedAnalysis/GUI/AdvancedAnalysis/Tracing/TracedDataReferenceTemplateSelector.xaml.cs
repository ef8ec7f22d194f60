/*
 * Chooses the editing template for each reference slot in a ReferenceEditContext by the kind of
 * its descriptor, so scalar-item slots and constant slots get different templates.
 */
using System.Windows;
using System.Windows.Controls;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Configuration;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing
{
	public class TracedDataReferenceTemplateSelector : DataTemplateSelector
	{
		public DataTemplate ScalarItem { get; set; }
		public DataTemplate Constant { get; set; }

		public override DataTemplate SelectTemplate(object item, DependencyObject container)
		{
			if (item is TracedDataSelector.ControllerImpl.ReferenceEditContext.ReferenceItem ri)
			{
				if (ri.Descriptor is TraceableDataItemReferenceDescriptor.ScalarItem)
					return ScalarItem;
				if (ri.Descriptor is TraceableDataItemReferenceDescriptor.Constant)
					return Constant;
			}
			// Other objects, and reference items whose descriptor is neither kind, fall back to
			// the base selector, which supplies no template of its own.
			return base.SelectTemplate(item, container);
		}
	}
}
