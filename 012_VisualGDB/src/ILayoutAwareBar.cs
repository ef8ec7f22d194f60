using System;
using System.Windows;

/// <summary>
/// An editor bar that follows the layout of the document it sits on: it is told when lines are laid
/// out again and when the document is saved.
/// </summary>
public interface ILayoutAwareBar
{
	FrameworkElement Element { get; }

	event EventHandler Disposed;

	/// <summary>The line changes that caused the new layout (null when only scrolling moved
	/// lines) and the layout of the lines now visible.</summary>
	void OnDocumentLayoutChanged(LineChange[] changes, LineLayout[] lines);

	void OnDocumentSaved();
}
