using System;
using System.Windows;

/// <summary>
/// Gets line adjusters together with line changes when the layout changes, and raises Disposed on
/// teardown.
/// </summary>
public interface IDocumentView : IDisposable {
    FrameworkElement Element { get; }
    void OnDocumentLayoutChanged(LineAdjuster[] adjusters, LineChange[] changes);
    void OnDocumentSaved();
    event EventHandler Disposed;
}
