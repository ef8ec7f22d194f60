using System;
using System.Windows;

/// <summary>
/// Gets the line changes and the line layout when the layout changes, and raises Disposed on
/// teardown.
/// </summary>
public interface IDocumentView : IDisposable {
    FrameworkElement Element { get; }
    void OnDocumentLayoutChanged(LineChange[] changes, LineLayout[] layout);
    void OnDocumentSaved();
    event EventHandler Disposed;
}
