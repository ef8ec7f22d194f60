/*
 * A view choice with an ID and a user-facing name.
 */
namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend
{
	public interface ITraceableDataItemView
	{
		string ID { get; }
		string UserFriendlyName { get; }
	}
}
