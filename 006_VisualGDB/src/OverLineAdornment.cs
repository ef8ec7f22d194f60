using System.Windows;

/// <summary>
/// What an annotation provider shows for one source line: a control drawn over the line's text,
/// a control placed to the right of the line, and a callback told when either is taken off the
/// view (true for the over-line control, false for the right-hand one).
/// </summary>
public class OverLineAdornment
{
	/// <summary>Stretched over the whole line (e.g. a coloured highlight). May be null.</summary>
	public FrameworkElement OverLineControl;

	/// <summary>Placed after the end of the line's text (e.g. a label). May be null.</summary>
	public FrameworkElement SourceLineControl;

	/// <summary>Called with the element and whether it was the over-line control once the view removes it.</summary>
	public ElementClickHandler RemovedCallback;
}
