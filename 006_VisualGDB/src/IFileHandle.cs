/// <summary>
/// The parsed file that editable statements belong to: a statement asks it whether its text range
/// is still its own, reads the file's current text through it, and marks itself changed in it.
/// </summary>
internal interface IFileHandle
{
	bool OwnsRange(ConfigEditorOptions range);

	FileState GetCurrentFile();

	/// <summary>
	/// Marks the statement as changed; false when the file cannot take the change.
	/// </summary>
	bool TryMarkDirty(IDeviceRunner statement);

	bool IsDirty(IDeviceRunner statement);
}
