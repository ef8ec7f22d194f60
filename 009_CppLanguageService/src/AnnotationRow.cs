/*
 * Groups the annotations for one line into a row. The row's height is the largest initial height
 * among them, and its panel lays their instances out horizontally. Its location is taken from the
 * first annotation, so the input must not be empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VisualGDB.Backend.Annotations;
using VisualGDB.Backend.Annotations.Public;
using VisualGDB.WPF;
using System.Windows.Controls;
using System.Windows;
using ZalmeZa;

/// <summary>
/// Shows the annotations attached to a single line of code side by side
/// </summary>
class AnnotationRow : AdornmentBase, IAnnotationRow, IDisassemblyAnnotation, IAdornmentContent
{
	// The package's editor tags (InterLineAdornmentTagSpan) reserve the row's height and show
	// its panel under these names.
	double IDisassemblyAnnotation.GetHeight() => Height2;
	FrameworkElement IAdornmentContent.CreateElement() => CreatePanel();
	void IAdornmentContent.ReleaseElement(UIElement element) => DisposeChildren(element);

	readonly CodeAnnotationRecord[] _annotations;
	readonly SourceCoordinates _location;
	readonly double _maxHeight;

	public SourceCoordinates Location2 => _location;
	public double Height2 => _maxHeight;

	public AnnotationRow(IEnumerable<CodeAnnotationRecord> annotations)
	{
		_annotations = annotations.ToArray();
		foreach (var a in _annotations)
			_maxHeight = Math.Max(Height2, a.Annotation.InitialHeight);
		_location = _annotations.First().Location;
	}

	public FrameworkElement CreatePanel()
	{
		var result = new StackPanel() { Orientation = Orientation.Horizontal };
		bool first = true;
		foreach(var a in _annotations)
		{
			// A spacer goes before every annotation except the first, so n annotations get n-1
			// spacers.
			if (!first)
				result.Children.Add(new CodeAnnotationSpacer());
			result.Children.Add(a.Annotation.CreateInstance());
			first = false;
		}
		return result;
	}

	public void DisposeChildren(UIElement element)
	{
		if(element is Panel panel)
		{
			// Only children that implement IDisposable are disposed; anything that is not a Panel
			// is ignored.
			foreach (var c in panel.Children.OfType<IDisposable>())
				c.Dispose();
		}
	}
}
