/*
 * Picks the template for a watch's data provider by the interfaces it implements. The checks run
 * in a fixed order, and the first match wins.
 */
using System.Windows;
using System.Windows.Controls;

namespace VisualGDB.Add_In.Tool_Windows.WPF.RealTimeWatch
{
    public class RealtimeWatchControlSelector : DataTemplateSelector
    {
        public DataTemplate ResourceOccupancyTemplate { get; set; }
        public DataTemplate FallbackTemplate { get; set; }
        public DataTemplate ScalarBarTemplate { get; set; }
        public DataTemplate ScalarGraphTemplate { get; set; }
        public DataTemplate EventBarTemplate { get; set; }

        public DataTemplate ErrorTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // Error providers are checked first, so they get the error template even if they also
            // implement one of the data interfaces.
            if (item is ParseErrorPseudoDataProvider)
                return ErrorTemplate;

            if (item is IResourceOccupancyDataSource)
                return ResourceOccupancyTemplate;

            if(item is IScalarRealtimeDataSource)
            {
                // Scalar sources choose between the bar and graph templates by ShowAsBarDiagram.
                if ((item as IScalarRealtimeDataSource).ShowAsBarDiagram)
                    return ScalarBarTemplate;

                return ScalarGraphTemplate;
            }

            if (item is IRealtimeEventSource)
                return EventBarTemplate;

            // Anything else, including null, gets FallbackTemplate.
            return FallbackTemplate;
        }
    }
}
