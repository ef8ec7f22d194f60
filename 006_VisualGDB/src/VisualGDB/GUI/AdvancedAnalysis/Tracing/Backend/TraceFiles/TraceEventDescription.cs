/*
 * Holds a user's note for one trace event: description and favorite flag.
 */
namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.TraceFiles
{
	public class TraceEventDescription
	{
		public int EventIndex;
		public string Description;
		public bool IsFavorite;
	}
}
