using System.Windows;

/// <summary>
/// The blank gap an annotation row puts between two neighbouring annotations of one line.
/// </summary>
class CodeAnnotationSpacer : FrameworkElement
{
	/// <summary>The width of the gap, in device-independent pixels.</summary>
	public const double GapWidth = 6;

	public CodeAnnotationSpacer()
	{
		Width = GapWidth;
		IsHitTestVisible = false;
	}
}
