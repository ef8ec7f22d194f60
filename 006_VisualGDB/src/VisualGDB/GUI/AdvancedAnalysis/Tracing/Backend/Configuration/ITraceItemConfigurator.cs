/*
 * Holds the configurable trace items and a settable host that they work with.
 */
namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Configuration
{
	public interface ITraceItemConfigurator
	{
		ConfigurableTraceItemBase[] Items { get; }

		ITraceItemConfiguratorHost Host { get; set; }
	}
}
