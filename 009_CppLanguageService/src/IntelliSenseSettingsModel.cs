/*
 * Exposes IntelliSense options to the WPF settings page as bindable properties. Each property
 * reads and writes the service's settings object and raises a change notification after a set.
 * Save persists the settings object.
 */
using CppLanguageService;
using System.Linq;
using VelmeNex.WPF.Basics;
using VisualGDB;
using VisualGDB.WPF.IntelliSense;

internal class IntelliSenseSettingsModel : NotifyPropertyChangedImpl, IGlobalIntelliSenseSettingsModel
{
	CppLanguageServiceObject _Service;
	/// <summary>
	/// The order matters: the first two entries are offered on every version, and the third only
	/// where CompletionGUIModes allows it.
	/// </summary>
	object[] CompletionGUIModes_ { get; } = {
		CppLanguageServiceSettings.SuggestionListGUIType.Regular,
		CppLanguageServiceSettings.SuggestionListGUIType.Advanced,
		CppLanguageServiceSettings.SuggestionListGUIType.VS2019Async,
	};

	
	CppLanguageServiceSettings Settings => _Service.Settings;
	object _FilterMode;

	public IntelliSenseSettingsModel(CppLanguageServiceObject service)
	{
		_Service = service;

	}
	public bool AutoCompleteBrackets { get { return Settings.TypingAssist.InsertMatchingBrackets; } set { Settings.TypingAssist.InsertMatchingBrackets = value; OnPropertyChanged(nameof(AutoCompleteBrackets)); } }
	public bool AggressiveCompletion { get { return Settings.CodeCompletion.SuggestNamesWhileTyping; } set { Settings.CodeCompletion.SuggestNamesWhileTyping = value; OnPropertyChanged(nameof(AggressiveCompletion)); } }
	/// <summary>
	/// A value of another type is ignored, but the change notification is still raised, so a
	/// binding reads back the stored value.
	/// </summary>
	public object GoToDefinitionScope { get { return Settings.Indexing.Search.FindDefinitionScope; } set { if (value is CppLanguageServiceSettings.ProjectSearchMode m) Settings.Indexing.Search.FindDefinitionScope = m; OnPropertyChanged(nameof(GoToDefinitionScope));} }
	public object FindReferencesScope { get { return Settings.Indexing.Search.FindReferencesScope; } set { if (value is CppLanguageServiceSettings.ProjectSearchMode m) Settings.Indexing.Search.FindReferencesScope = m; OnPropertyChanged(nameof(FindReferencesScope));} }

	public object[] CompletionGUIModes
	{
		get
		{
			// Version 16 and newer offer all three modes; older versions drop VS2019Async.
			if (_Service.VSVersion >= 16)
				return CompletionGUIModes_;
			return CompletionGUIModes_.Take(2).ToArray();
		}
	}

	public object CompletionGUIMode { get { return Settings.CodeCompletion.SuggestionListGUI; } set { if (value is CppLanguageServiceSettings.SuggestionListGUIType m) Settings.CodeCompletion.SuggestionListGUI = m; OnPropertyChanged(nameof(CompletionGUIMode)); } }

	public bool ShowAtStartup { get { return _Service.ShowWelcomeMessage; } set { _Service.ShowWelcomeMessage = value; OnPropertyChanged(nameof(ShowAtStartup)); } }
	/// <summary>
	/// The mapping is inverted: enabling code jumps clears SuspandAnnotations' counterpart flag
	/// SuspendAnnotations.
	/// </summary>
	public bool EnableCodeJumps { get { return !Settings.CodeJumps.SuspendAnnotations; } set { Settings.CodeJumps.SuspendAnnotations = !value; OnPropertyChanged(nameof(EnableCodeJumps)); } }
	/// <summary>
	/// Turning this off selects the other formatting engine rather than keeping an earlier choice.
	/// </summary>
	public bool EnableClangFormat { get { return Settings.FormattingEngine.DefaultFormattingEngine == GalleRio.CppEngine.CppCodeFormattingEngine.ClangFormat; } set { Settings.FormattingEngine.DefaultFormattingEngine = value ? GalleRio.CppEngine.CppCodeFormattingEngine.ClangFormat : GalleRio.CppEngine.CppCodeFormattingEngine.DravidorFormat; OnPropertyChanged(nameof(EnableClangFormat));} }

	public void Save()
	{
		Settings.Save();
	}
}
