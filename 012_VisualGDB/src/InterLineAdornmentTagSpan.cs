/*
 * Wraps one disassembly annotation as a tag span whose inter-line adornment the editor builds on
 * demand. The constructor fixes the adornment height from the annotation. The editor then calls
 * CreateVisual to get an element from the annotation's IAdornmentContent, and calls OnRemoved to
 * hand that element back. The annotation must implement IAdornmentContent, or both casts throw
 * InvalidCastException.
 */
using System;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using System.Windows;

class InterLineAdornmentTagSpan : ITagSpan<InterLineAdornmentTag>
{
    readonly InterLineAdornmentTag _Tag;
	readonly SnapshotSpan _Span;
	readonly IDisassemblyAnnotation _Annotation;
	public InterLineAdornmentTag Tag => _Tag;

	public SnapshotSpan Span => _Span;

    public InterLineAdornmentTagSpan(SnapshotSpan span,IDisassemblyAnnotation annotation)
    {
		// The height is read once, so later height changes need a new tag span; true places the
		// adornment above the line at the span's start.
		_Tag=new InterLineAdornmentTag(new InterLineAdornmentFactory(CreateVisual), true, annotation.GetHeight(), default(HorizontalPositioningMode), 0, new AdornmentRemovedCallback(OnRemoved));
		_Span = span;
		_Annotation=annotation;
	}

	void OnRemoved(object tag, UIElement element)
	{
		((IAdornmentContent)_Annotation).ReleaseElement(element);
	}

	private UIElement CreateVisual(InterLineAdornmentTag tag, IWpfTextView view, SnapshotPoint point)
	{
		var element = ((IAdornmentContent)_Annotation).CreateElement();
		// The content may return null; only real elements get the size handler.
		if (element != null)
			element.SizeChanged += OnElementSizeChanged;
		return element;
    }

	private void OnElementSizeChanged(object sender, SizeChangedEventArgs e)
	{
	}

	public void OnAdornmentInvalidated(object sender, EventArgs e) { }
}
