/// <summary>
/// A diagnostic of the language service for a file: its text and the place it highlights.
/// </summary>
public class DiagnosticItem
{
	public string Description;
	public DiagnosticItem.Location HighlightRange;

	/// <summary>A position by line and character offset in the line (both 0-based).</summary>
	public struct Location
	{
		public int Line;
		public int CharOffset;
	}
}
