/// <summary>
/// Gathers what a debugging host supplies: value converters, expression providers, supported and
/// excluded types, debug methods for a configured MCU, project creation, settings parsing, live
/// evaluation, memory reads, report locators and trace start-up. LoadDebugMethods receives the
/// method sequence by reference, so an implementation can replace the whole sequence rather than
/// only add to it.
/// </summary>
public interface IDebugHost {
    IValueConverter2[] GetProviders();
    VisualGDBExpressions.IVisualExpressionProvider[] GetExpressionProviders();
    System.Type[] SupportedTypes {
        get;
    }
    System.Type[] ExcludedTypes {
        get;
    }
    void LoadDebugMethods(BSPEngine.LoadedBSP.ConfiguredMCU mcu, ref System.Collections.Generic.IEnumerable<BSPEngine.LoadedBSP.LoadedDebugMethod> methods);
    GalleRio.IVCProject CreateProject(AnotherWizardRequestedException.WizardRequestKind kind, IProjectService service, string name, string directory);
    IImporterHost FindFile(string path);
    VisualGDB.VisualGDBProjectSettings2 ParseSettings(System.Xml.XmlElement element);
    ILiveWatchSession ConvertToEntry(SymbolCache2 cache);
    EvaluationResult Evaluate(DebuggerSession session, BSPEngine.ILiveMemoryEvaluator evaluator, bool refresh);
    VisualGDB.Backend.IProjectReportLocator[] ReportLocators {
        get;
    }
    ExpressionResult ReadMemory(BuildCache cache, ExpressionEvaluatorBase context);
    ITracingSession StartTrace(object owner, ExpressionResult result, BSPEngine.Tracing.ILowLevelTraceTarget lowLevelTarget, TraceTarget target);
}
