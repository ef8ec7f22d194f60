/*
 * Defines a tree of name, value, type and view-ID snapshots, and a wrapper for recorded variable
 * node arrays whose Wrap returns null when IsNullOrEmpty matches.
 */
using MeldeTia.Tools;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Formatting;

public class TraceNodeSnapshot
{
    public string Name;
    public string Value;
    public string Type;
    public string ViewID;
    public TraceNodeSnapshot[] Children;
}

public class StructuredTraceData
{
    public readonly RecordedVariableNode[] Nodes;

    public StructuredTraceData(RecordedVariableNode[] nodes)
    {
        // Keeps the caller's array itself rather than a copy.
        Nodes = nodes;
    }

    public static StructuredTraceData Wrap(RecordedVariableNode[] nodes)
    {
        if (nodes.IsNullOrEmpty())
            return null;

        return new StructuredTraceData(nodes);
    }
}
