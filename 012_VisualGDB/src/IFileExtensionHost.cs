/// <summary>
/// What a file's language extension may change in the buffer it is attached to: the code page the
/// file is saved with, and its line endings.
/// </summary>
public interface IFileExtensionHost
{
	int CodePage { get; set; }

	/// <summary>Replaces lone carriage returns with the buffer's line break.</summary>
	void NormalizeLineEndings();
}
