/// <summary>
/// Describes a tracepoint: its stored location, traced data items, source file and line, condition,
/// description, icon kind and owner. Children nests tracepoints under one another, and Resolve
/// turns the stored location into a resolved one.
/// </summary>
public interface ITracepointInfo {
    VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.PersistentTracepointLocation Location {
        get;
    }
    VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.ITraceableDataItem[] DataItems {
        get;
    }
    VisualGDBExtensibility.FileAndLine SourceLocation {
        get;
    }
    ITracepointInfo[] Children {
        get;
    }
    BSPEngine.Tracing.ResolvedTracepointLocation Resolve();
    IUnitSnapshot Owner {
        get;
    }
    VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.TracepointTypeIcon IconKind {
        get;
    }
    string Condition {
        get;
    }
    string Description {
        get;
    }
}
