/// <summary>
/// Editor actions a language extension may offer for the current position.
/// </summary>
public enum EditorAction
{
	/// <summary>Switch between a source file and its header.</summary>
	SwitchHeader,
	/// <summary>Go to the definition or declaration at the caret.</summary>
	Navigate,
	/// <summary>Comment or uncomment the selection.</summary>
	Comment,
	/// <summary>Show the symbol at the caret on a code map.</summary>
	ShowCodeMap,
}
