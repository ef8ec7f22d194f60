using System.Windows;
using ZalmeZa;

/// <summary>
/// One row of code annotations shown above a line of source: where it goes, how tall it is and
/// the panel that displays it.
/// </summary>
public interface IAnnotationRow
{
	SourceCoordinates Location2 { get; }
	double Height2 { get; }
	FrameworkElement CreatePanel();
	/// <summary>
	/// Releases the annotation controls of a panel made by CreatePanel once it is removed.
	/// </summary>
	void DisposeChildren(UIElement element);
}
