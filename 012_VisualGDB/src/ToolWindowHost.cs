using System;

/// <summary>
/// The source of the IntelliSense source folder commands: the state of the commands, the folders
/// offered for adding (shown by their ToString), the folder chosen last, and a notification when
/// the folders or the state change.
/// </summary>
internal interface ToolWindowHost
{
	event EventHandler IntellisenseSourceFoldersChanged;

	CommandState Intellisense_Mode { get; }

	/// <summary>The folder last chosen; setting it adds that folder (or the typed text) to the sources.</summary>
	object IntellisenseKnownFolder { get; set; }

	object[] IntellisenseKnownFolders { get; }
}
