/*
 * Chooses the template for a real-time watch data source by testing its type in a fixed order:
 * error source, resource occupancy, scalar, event source, fixed message, and then a fallback for
 * anything else, including null.
 */
using System.Windows;
using System.Windows.Controls;
using VisualGDB.Backend.AdvancedAnalysis;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch
{
	public class RealtimeWatchControlSelector : DataTemplateSelector
	{
		public DataTemplate ResourceOccupancyTemplate { get; set; }
		public DataTemplate FallbackTemplate { get; set; }
		public DataTemplate ScalarBarTemplate { get; set; }
		public DataTemplate ScalarGraphTemplate { get; set; }
		public DataTemplate EventBarTemplate { get; set; }
		public DataTemplate ErrorTemplate { get; set; }
		public DataTemplate FixedMessageTemplate { get; set; }

		public override DataTemplate SelectTemplate(object item, DependencyObject container)
		{
			// An item matching several of these types gets the template of the first test it
			// passes.
			if (item is ErrorWatchDataSource)
				return ErrorTemplate;
			if (item is IResourceOccupancyDataSource)
				return ResourceOccupancyTemplate;

			if(item is IScalarRealtimeDataSource)
			{
				// The Bar and Hexagon styles share the bar template; every other display style is
				// drawn as a graph.
				if (((IScalarRealtimeDataSource)item).DisplayStyle == ScalarDataDisplayStyle.Bar || ((IScalarRealtimeDataSource)item).DisplayStyle == ScalarDataDisplayStyle.Hexagon)
					return ScalarBarTemplate;
				else
					return ScalarGraphTemplate;
			}

			if (item is IRealtimeEventSource)
				return EventBarTemplate;

			if (item is IFixedMessageDataSource)
				return FixedMessageTemplate;

			return FallbackTemplate;
		}
	}
}
