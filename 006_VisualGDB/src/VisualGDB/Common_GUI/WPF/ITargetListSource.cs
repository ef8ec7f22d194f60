/*
 * Feeds a target selection window: status, selectable targets, hint and prompt texts and a title,
 * with property-change notification. It also creates the toolchain selection controller and opens
 * the toolchain documentation.
 */
using System.ComponentModel;

namespace VisualGDB.Common_GUI.WPF
{
	public interface ITargetListSource : INotifyPropertyChanged
	{
		BasicStatusMessage Status { get; }
		SelectableTarget[] Targets { get; }
		string PlatformListHint { get; }
		string WindowTitle { get; }
		string ToolchainPrompt { get; }
		string MissingToolchainHint { get; }
		AdvancedToolchainSelectionControl.Controller CreateToolchainController();
		void OpenToolchainDocumentation();
	}
}
