using System.Windows.Media;

/// <summary>
/// The fixed colors of the editor overlays: the marker of the selected tracepoint and the
/// covered and uncovered line markers of coverage reports.
/// </summary>
public static class ColorPalette
{
	public static readonly Color ColorForSelectedTracepoint = Color.FromRgb(0x33, 0x99, 0xFF);

	/// <summary>A line that ran at least once.</summary>
	public static readonly Color Covered = Color.FromRgb(0x9C, 0xE0, 0x9C);

	/// <summary>A line with code that never ran.</summary>
	public static readonly Color Uncovered = Color.FromRgb(0xF0, 0xA0, 0xA0);
}
