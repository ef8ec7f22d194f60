/*
 * Describes one trace history entry by its location, quote and suffix text, with filter matching
 * and mouse-over notification.
 */
namespace VisualGDB.Backend.Embedded.Tracing
{
	public interface ITraceHistoryItem
	{
		string Location { get; }
		string Quote { get; }
		string Suffix { get; }
		bool MatchesFilter(string filter);
		void OnMouseOverChanged(bool isMouseOver);
	}
}
