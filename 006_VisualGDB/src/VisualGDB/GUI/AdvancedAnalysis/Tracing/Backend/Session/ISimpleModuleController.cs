/*
 * Change-notifying module controller that reports its name and load state and runs trace commands.
 */
using System.ComponentModel;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session
{
	public interface ISimpleModuleController: INotifyPropertyChanged
	{
		SimpleModuleState State { get; }
		void RunCommand(TraceCommand command);
		string ModuleName { get; }
	}
}
