/*
 * Wraps an edge definition with a direction flag so the same edge can be followed forward or
 * backward. ToString turns the known edge types into a label that depends on the direction, and
 * otherwise uses the edge's own text plus a forward or backward marker. Opposite builds the
 * reverse traversal, and Create derives the edge from a node through EdgeDef.FromNode.
 */
using System;

/// <summary>
/// Identifies the direction of a graph edge that should be traversed
/// </summary>
public struct CallHierarchyNode
{
    public readonly EdgeDef Node;

    public readonly bool Inverted;

    /// <summary>
    /// True when Inverted is false, so a default-constructed value counts as outgoing.
    /// </summary>
    public bool IsOutgoing { [MethodTag] get { return !Inverted; } }

    public CallHierarchyNode(EdgeDef def, bool inverted)
    {
        this.Node = def;
        this.Inverted = inverted;
    }

    public override string ToString()
    {
        string s;
        switch (Node.Type)
        {
            // Unlisted edge types return here; listed ones set s and break, so EdgeCalls with
            // Inverted true yields "Incoming calls".
            default:                        return Node.ToString() + (IsOutgoing ? " [forward]" : " [backward]");
            case EdgeType.EdgeTypes:     s = IsOutgoing ? "Referenced types" : "References"; break;
            case EdgeType.EdgeLocalTypes: s = IsOutgoing ? "Allocated/deleted types" : "Allocating/deleting functions"; break;
            case EdgeType.EdgeInstances: s = IsOutgoing ? "Instances" : "Declaration type"; break;
            case EdgeType.EdgeImpls:     s = IsOutgoing ? "Implemented function pointers" : "Implementing functions"; break;
            case EdgeType.EdgeCalls:     s = IsOutgoing ? "Outgoing calls" : "Incoming calls"; break;
            case EdgeType.EdgeAccesses:  s = IsOutgoing ? "Accessed data" : "Accessing functions"; break;
            case EdgeType.EdgeMemberOverrides:        s = IsOutgoing ? "Overridden method" : "Overriding methods"; break;
            case EdgeType.EdgeParentTypes:      s = IsOutgoing ? "Parent types" : "Derived types"; break;
        }
        return s;
    }

    public bool IsResolved
    {
        get { return Node.IsReverseable; }
    }

    public ProjectKind GetEdgeKind()
    {
        if (Node.Type == EdgeType.EdgeImpls)
            return Inverted ? ProjectKind.Native : ProjectKind.Managed;
        return ProjectKind.Unknown;
    }

    public CallHierarchyNode Opposite
    {
        get { return new CallHierarchyNode(Node, !Inverted); }
    }

    public static CallHierarchyNode Create(ExitCode node, bool inverted)
    {
        return new CallHierarchyNode(EdgeDef.FromNode(node), inverted);
    }
}
