/*
 * Describes a repair action with a title and an icon. AskForDetailsIfNeeded returns an object, and
 * RunSynchronously takes an object argument. Status reports the action's state with
 * property-change notification, and Cancel stops the action.
 */
using VisualGDB.Common_GUI.WPF;
using System.Windows.Threading;
using System.ComponentModel;

namespace VisualGDB.Backend.AdvancedBuildLogs.Repair
{
	public interface IAdvancedBuildErrorAnalysisAction : INotifyPropertyChanged
	{
		BasicStatusMessage Status { get; }
		object AskForDetailsIfNeeded();
		void RunSynchronously(object arg);
		void Cancel();
		string Title { get; }
		AdvancedBuildRepairActionIcon Icon { get; }
	}
}
