/*
 * Describes a watch item built from a request: the request itself, whether it is editable, a
 * settable row height and alternate label text.
 */
namespace VisualGDB.Backend.AdvancedAnalysis
{
	public interface IAdvancedWatchItem
	{
		AdvancedWatchRequest Request { get; }
		bool IsEditable { get; }
		double RowHeight { get; set; }
		string AlternateLabelText { get; }
	}
}
