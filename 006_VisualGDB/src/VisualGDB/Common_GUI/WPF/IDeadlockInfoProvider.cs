/*
 * Supplies an updated stack trace and the last activity time for deadlock information.
 */
using System.Diagnostics;

namespace VisualGDB.Common_GUI.WPF
{
	public interface IDeadlockInfoProvider
	{
		StackTrace GetUpdatedStackTrace();
		ActivityTimestamp LastActivityTime { get; }
	}
}
