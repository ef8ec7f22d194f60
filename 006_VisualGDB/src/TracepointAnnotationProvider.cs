/*
 * Connects a tracepoint session to the editor's code-annotation manager. The constructor watches
 * tracepoint changes, attaches to the session's symbol manager now or after the viewer reports a
 * symbols change, and registers with the annotation manager; Dispose detaches all three. While
 * AreCachedResultsValid is false, CreateAnnotation offers a label on method annotations whose
 * click starts the session and begins adding tracepoints. Once it is true,
 * GetAllAnnotationsForSourceFile returns a new-tracepoint annotation for each function in the file
 * lacking a known tracepoint, whose click builds a creation popup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using MeldeTia.Tools;
using ZalmeZa;
using GalleRio;
using VisualGDB.Backend.Annotations.Public;
using VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.LiveWatch.Tracing.Annotations;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session;
using VisualGDB.WPF.Adornments;

class TracepointAnnotationProvider : IAnnotationSource, IAnnotationChangeNotifier, IAnnotationFactory, AnnotationProvider, IDisposable
{
    /// <summary>
    /// Set from the symbol manager's g_4 on attach and to true by the b_2 handler; CreateAnnotation
    /// and GetAllAnnotationsForSourceFile test it with opposite sense, so exactly one of them
    /// yields annotations.
    /// </summary>
    private bool AreCachedResultsValid;
    private readonly ITracepointCreatingSession tracepointSession;
    private SymbolManager sessionSymbol;
    /// <summary>
    /// Set by RequestHandleUpdate and not cleared in this class, so every label created afterwards
    /// reads "loading...".
    /// </summary>
    private bool _isUpdateRequested;
    /// <summary>
    /// Null until the first TracepointsChanged event; while null, IsTraceableFunction accepts every
    /// function.
    /// </summary>
    private HashSet<PersistentTracepointLocation> knownTracepointLocations;

    public event Action AnnotationsChanged;

    public void Dispose() {
        if (sessionSymbol != null)
            sessionSymbol.b_2 -= OnSymbolLoadingComplete;

        (HostHelpers.AppServices.ProjectRegistry?.GetLanguageService()?.CodeAnnotationManager as IEditableItem)?.Detach(this);

        if (tracepointSession is ITraceViewer viewer)
            viewer.Updated -= OnSymbolManagerStateChanged_Once;
    }

    public TracepointAnnotationProvider(VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session.ITracepointCreatingSession session) {
        this.tracepointSession = session;
        tracepointSession.Tracepoints.TracepointsChanged += FlushCachedLocations;

        var symbol = session.SymbolManager;
        // If the session has no symbol manager and is not an ITraceViewer, nothing attaches later
        // and AreCachedResultsValid stays false.
        if (symbol != null)
        {
            AttachSymbol(symbol);
        } else if (session is ITraceViewer viewer) {
            viewer.Updated += OnSymbolManagerStateChanged_Once;
        }

        (HostHelpers.AppServices.ProjectRegistry?.GetLanguageService()?.CodeAnnotationManager as IEditableItem)?.Attach(this);
    }

    /// <summary>
    /// Stays subscribed until Dispose; later calls are absorbed by the early return in
    /// AttachSymbol.
    /// </summary>
    private void OnSymbolManagerStateChanged_Once(object sender, SessionEventArgs e) {
        SymbolManager s = this.tracepointSession.SymbolManager;
        if (s != null && e is SymbolsChangedEventArgs)
        {
            AttachSymbol(s);
        }
    }

    private void AttachSymbol(SymbolManager symbol) {
        // Keeps the b_2 handler from being added twice.
        if (this.sessionSymbol != null)
            return;

        this.sessionSymbol = symbol;
        symbol.b_2 += OnSymbolLoadingComplete;
        AreCachedResultsValid = symbol.g_4;
        // Raising the event lets the manager requery, so open editors switch to the mode matching
        // the new flag.
        AnnotationsChanged?.Invoke();
    }

    private void OnSymbolLoadingComplete(object sender, EventArgs e) {
        AreCachedResultsValid = true;
        AnnotationsChanged?.Invoke();
    }

    private void RequestHandleUpdate() {
        _isUpdateRequested = true;
        tracepointSession.Start(false);
        // Tracepoint adding begins with a default source location; the following event redraws
        // labels with the "loading..." text.
        tracepointSession.EditController.BeginAddingNewTracepoints(new AddTracepointOptions(true, default(SourceLocation2)));
        AnnotationsChanged?.Invoke();
    }

    private void FlushCachedLocations(object sender, EventArgs e) {
        // Any null in the chain leaves the set null, which again makes every function count as
        // traceable.
        knownTracepointLocations = tracepointSession?.Tracepoints?.AllTracepoints
            ?.WhereNotNull().Select(i => i.Location).ToHashSet();
        AnnotationsChanged?.Invoke();
    }

    private NewTracepointPopup CreateTracepointCreationPopup(TracepointSourceInfo from) {
        try
        {
            return new NewTracepointPopup(tracepointSession, from.Tracepoint);
        }
        catch (Exception ex) {
            // Construction failures are shown to the user and a null popup is returned instead of
            // throwing.
            MessageDialogs.HandleException(ex);
            return null;
        }
    }

    public CodeAnnotationSet GetAllAnnotationsForSourceFile(string file) {
        if(!AreCachedResultsValid)
            return default(CodeAnnotationSet);

        // Example: if the file holds functions A and B and A already has a tracepoint, only B gets
        // a record.
        var functions = tracepointSession.SymbolManager.c_4(tracepointSession.FileManager.ReadValue(file)).ArrayWhere(f => IsTraceableFunction(f));
        if (functions.IsNullOrEmpty())
            return default(CodeAnnotationSet);

        // Each record sits at its function's source line, column 0.
        return new CodeAnnotationSet()
        {
            AlignmentMode = AnnotationAlignmentMode.ToFunctionStarts,
            Records = functions.ArraySelect(ToAnnotationRecord),
        };
    }

    // The annotation cache offers each line's extendable annotations to the manager's elements.
    ICodeAnnotation AnnotationProvider.TryHandleNewCodeAnnotation(string filePath, int line, IExtendableCodeAnnotation[] annotations) => CreateAnnotation(filePath, line, annotations);

    /// <summary>
    /// Only used before symbols are ready; a label appears on a line only when another annotation
    /// there is of method type.
    /// </summary>
    public ICodeAnnotation CreateAnnotation(string file, int line, IExtendableCodeAnnotation[] otherAnnotations) {
        if (AreCachedResultsValid)
            return null;

        if(otherAnnotations != null && otherAnnotations.Any(a => (a as IExtendableJalsaVioAnnotation)?.Type == CodeMapNodeType.Method))
            return new TraceableFunctionsAnnotation(this);

        return null;
    }

    private bool IsTraceableFunction(TracepointSourceInfo f) {
        // Comparing with != true turns a null set into true.
        return knownTracepointLocations?.Contains(f.Location) != true;
    }

    private CodeAnnotationRecord ToAnnotationRecord(TracepointSourceInfo fn) {
        return new CodeAnnotationRecord()
        {
            Location = new SourceCoordinates(fn.SourceLocation.Line, 0),
            Annotation = new NewTracepointAnnotation(this, fn),
        };
    }

    public class TraceableFunctionsAnnotation : ICodeAnnotation
    {
        private TracepointAnnotationProvider parent;

        public TraceableFunctionsAnnotation(TracepointAnnotationProvider parent)
        {
            this.parent = parent;
        }

        /// <summary>
        /// NewTracepointAnnotation reports the same TypeKey, priority, sort order and height.
        /// </summary>
        public object TypeKey => typeof(TraceableFunctionsAnnotation);
        public int InTypePriority => 10;
        public int SortOrder => 100;
        public double InitialHeight => 13;

        public FrameworkElement CreateInstance()
        {
            // Clicking calls RequestHandleUpdate on the owning provider.
            return new CodeAnnotationLabel(parent._isUpdateRequested ? "loading..." : "show traceable functions", parent.RequestHandleUpdate)
                { Icon = CodeAnnotationLabel.IconType.Tracepoint };
        }
    }

    public class NewTracepointAnnotation : ICodeAnnotation
    {
        private TracepointAnnotationProvider parent;
        private TracepointSourceInfo fn;

        public NewTracepointAnnotation(TracepointAnnotationProvider parent, TracepointSourceInfo fn)
        {
            this.parent = parent;
            this.fn = fn;
        }

        public object TypeKey => typeof(TraceableFunctionsAnnotation);
        public int InTypePriority => 10;
        public int SortOrder => 100;
        public double InitialHeight => 13;

        public FrameworkElement CreateInstance()
        {

            // FillPopup is passed as a callback rather than building the popup up front.
            return new CodeAnnotationLabel(null, FillPopup, true)
                { Icon = CodeAnnotationLabel.IconType.Tracepoint, ToolTip = "Create a new tracepoint in " + fn.Name };
        }

        private object FillPopup() {
            // May be null when popup construction failed.
            return parent.CreateTracepointCreationPopup(fn);
        }
    }
}
