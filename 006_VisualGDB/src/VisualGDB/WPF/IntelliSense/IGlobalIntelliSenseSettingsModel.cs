/*
 * Change-notifying model of global IntelliSense options. The scopes and the completion mode are
 * untyped objects, with the mode chosen from CompletionGUIModes, and Save is a separate call.
 */
using System.ComponentModel;

namespace VisualGDB.WPF.IntelliSense
{
	public interface IGlobalIntelliSenseSettingsModel: INotifyPropertyChanged
	{
		bool AutoCompleteBrackets { get; set; }
		bool AggressiveCompletion { get; set; }
		object GoToDefinitionScope { get; set; }
		object FindReferencesScope { get; set; }
		object[] CompletionGUIModes { get; }
		object CompletionGUIMode { get; set; }
		bool EnableCodeJumps { get; set; }
		bool EnableClangFormat { get; set; }
		bool ShowAtStartup { get; set; }
		void Save();
	}
}
