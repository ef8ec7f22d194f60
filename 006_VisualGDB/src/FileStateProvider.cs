/// <summary>
/// Hands out the text of the files that statement sets edit: the current editable version of a
/// file, or a read-only snapshot of it (null when none is kept).
/// </summary>
public interface FileStateProvider
{
	/// <summary>
	/// The current version of the file; with <paramref name="create"/> a missing file gives an
	/// empty one, otherwise null.
	/// </summary>
	FileState GetFileState(SourcedPath file, bool create);

	ContentSnapshot GetSnapshot(SourcedPath file);
}
