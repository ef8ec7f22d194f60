/*
 * Chooses the DataTemplate shown for an item according to its DiscoveredHeaderDirectoryAddContext
 * subtype, using templates assigned to the four properties. Any other item, including null, gets
 * the Error template.
 */
using System.Windows;
using System.Windows.Controls;
using GalleRio.CppEngine;

namespace VisualGDB.WPF.SourceBars
{
	public class IncludeDirectoryContextTemplateSelector: DataTemplateSelector
	{
		public DataTemplate BuildAndIntelliSense { get; set; }
		public DataTemplate IntelliSenseOnly { get; set; }
		public DataTemplate SpecificTarget { get; set; }
		public DataTemplate Error { get; set; }

		public override DataTemplate SelectTemplate(object item, DependencyObject container)
		{	
			// Checks run in order, so the first matching type decides.
			if(item is DiscoveredHeaderDirectoryAddContext.BuildAndIntelliSense)
				return BuildAndIntelliSense;
			if(item is DiscoveredHeaderDirectoryAddContext.IntelliSense)
				return IntelliSenseOnly;
			if(item is DiscoveredHeaderDirectoryAddContext.SpecificTarget)
				return SpecificTarget;
			return Error;
		}
	}
}
