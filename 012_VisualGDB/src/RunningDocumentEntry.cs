using Microsoft.VisualStudio.TextManager.Interop;

/// <summary>
/// A text document open in the IDE: its buffer, item ID and moniker (the file path).
/// </summary>
public class RunningDocumentEntry
{
	public IVsTextLines Buffer;
	public uint ItemId;
	public string Moniker;

	public string FilePath => Moniker;

	public IVsTextLines TextLines => Buffer;
}
