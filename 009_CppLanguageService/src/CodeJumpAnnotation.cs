/*
 * Describes a code-jump annotation with a fixed type key and an initial height of 13; priority and
 * sort order stay 0, since nothing assigns those fields. Its node type comes from the request's
 * scope. Each CreateInstance call builds a new AnnotationLabelHost, registers it with the
 * backend's code jumps manager under the same request, and returns the host's label.
 */
using System;
using System.Windows;
using GalleRio;
using VisualGDB.Backend.Annotations.Public;

internal class CodeJumpAnnotation : ICodeAnnotation, IExtendableJalsaVioAnnotation, IExtendableCodeAnnotation
{
    private readonly CodeJumpsManager.SearchRequest request;
    private readonly ProjectJalsaVioBackend backend;
    private readonly int inTypePriority;
    private readonly int sortOrder;
    private readonly object typeKey = typeof(CodeJumpAnnotation);
    private readonly double initialHeight = 13d;

    public CodeJumpAnnotation(ProjectJalsaVioBackend backend, CodeJumpsManager.SearchRequest request)
    {
        this.backend = backend;
        this.request = request;
    }

    public object TypeKey
    {
        get { return typeKey; }
    }

    public int InTypePriority
    {
        get { return inTypePriority; }
    }

    public int SortOrder
    {
        get { return sortOrder; }
    }

    public double InitialHeight
    {
        get { return initialHeight; }
    }

    public CodeMapNodeType Type
    {
        get { return CodeMapBackend.ToNodeType(request.Scope); }
    }

    public FrameworkElement CreateInstance()
    {
        AnnotationLabelHost host = new AnnotationLabelHost(backend, request);
        backend.BackendObject.CodeJumpsManager.AddLabel(backend, request, host);
        return host.Label;
    }
}
