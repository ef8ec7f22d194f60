/*
 * Tracks a task from queued through running to succeeded or failed, or marks it as skipped.
 */
namespace VisualGDB.Common_GUI.WPF
{
	public enum TrackableTaskStatus
	{
		Queued,
		Skipped,
		Running,
		Succeeded,
		Failed
	}
}
