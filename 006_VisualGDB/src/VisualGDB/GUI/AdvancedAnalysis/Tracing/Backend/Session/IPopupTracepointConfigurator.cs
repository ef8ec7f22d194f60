/*
 * Wraps a trace item configurator for a popup and commits its changes.
 */
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Configuration;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session
{
	public interface IPopupTracepointConfigurator
	{
		ITraceItemConfigurator Configurator { get; }
		void Commit();
	}
}
