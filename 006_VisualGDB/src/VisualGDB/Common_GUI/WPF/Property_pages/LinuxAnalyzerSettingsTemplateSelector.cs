/*
 * Picks the WPF data template that displays an analyzer settings object by mapping each known
 * settings type to a template held in a settable property, with Empty as the fallback.
 */
using System.Windows.Controls;
using VisualGDB.Backend.Subsystems.Debugging;

namespace VisualGDB.Common_GUI.WPF.Property_pages
{
	public class LinuxAnalyzerSettingsTemplateSelector : DataTemplateSelector
	{
		public System.Windows.DataTemplate Memcheck { get; set; }
		public System.Windows.DataTemplate Custom { get; set; }
		public System.Windows.DataTemplate Empty { get; set; }
		public System.Windows.DataTemplate Helgrind { get; set; }
		public System.Windows.DataTemplate DRD { get; set; }

		public override System.Windows.DataTemplate SelectTemplate(object item, System.Windows.DependencyObject container)
		{
			// The type checks run in this order and the first match wins; an item of none of these
			// types, including null, gets Empty.
			if (item is RemoteDebugSubsystemSettings.CustomAnalyzerSettings)
				return Custom;
			if (item is RemoteDebugSubsystemSettings.MemcheckSettings)
				return Memcheck;
			if (item is RemoteDebugSubsystemSettings.HelgrindSettings)
				return Helgrind;
			if (item is RemoteDebugSubsystemSettings.DRDSettings)
				return DRD;
			return Empty;
		}
	}
}
