/*
 * Wraps a CodeAnnotationLabel that shows "loading..." until Show sets its text. It builds its
 * popup content through the backend's code jumps manager for the stored request, and raises
 * Changed once the label is disposed.
 */
using System;
using VisualGDB.WPF.Adornments;

internal class AnnotationLabelHost : CodeJumpsManager.ILabelListener
{
    public readonly CodeAnnotationLabel Label;
    private readonly ProjectJalsaVioBackend backend;
    private readonly CodeJumpsManager.SearchRequest request;

    public AnnotationLabelHost(ProjectJalsaVioBackend backend, CodeJumpsManager.SearchRequest request)
    {
        this.backend = backend;
        this.request = request;
        Label = new CodeAnnotationLabel("loading...", new Func<object>(CreatePopupContent), false) { AlwaysRecreatePopupContent = true };
        Label.Disposed += new Action(OnLabelDisposed);
    }

    private object CreatePopupContent()
    {
        return backend.BackendObject.CodeJumpsManager.ShowPopup(backend, request, null);
    }

    private void OnLabelDisposed()
    {
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Show(CodeJumpsManager.LabelMessage message)
    {
        // A message with null Text still replaces the placeholder, with "loaded".
        Label.Label = message.Text ?? "loaded";
    }

    public event EventHandler Changed;
}
