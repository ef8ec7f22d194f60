/*
 * Helpers for CodeJumps that pick which relation plane a symbol kind can be looked up in, name
 * planes, build empty-result and summary texts, and map planes to code map link kinds.
 * ResolvePlane falls back to References when the requested plane is not indexed for the kind.
 * DescribeResults relies on CountLabel to leave out zero counts.
 */
using System;
using MeldeTia.Tools;
using VisualGDB.Backend.JalsaVio;

internal static class CodeJumpHelpers
{
    /// <summary>
    /// Copies the alpha, red, green and blue channels unchanged.
    /// </summary>
    public static System.Windows.Media.Color ToMediaColor(System.Drawing.Color color)
    {
        return System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B);
    }

    public static bool IsCallsPlane(CodeJumpPlane plane)
    {
        return plane == CodeJumpPlane.Calls;
    }

    /// <summary>
    /// Keeps the requested plane only when the symbol kind's index kinds include the matching
    /// index. Every other case ends in References.
    /// </summary>
    public static CodeJumpPlane ResolvePlane(SymbolKind kind, CodeJumpPlane plane)
    {
        SourceFileSession.IndexKind indexKinds = SourceFileSession.GetTokenIndexKinds(kind);
        switch (plane)
        {
            case CodeJumpPlane.DataUses:
                if ((indexKinds & SourceFileSession.IndexKind.DataUses) != 0)
                    return plane;
                break;
            case CodeJumpPlane.Calls:
                if ((indexKinds & SourceFileSession.IndexKind.CallTree) != 0)
                    return plane;
                break;
            case CodeJumpPlane.Overrides:
                if ((indexKinds & SourceFileSession.IndexKind.Override) != 0)
                    return plane;
                break;
            case CodeJumpPlane.Inheritance:
                if ((indexKinds & SourceFileSession.IndexKind.Inheritance) != 0)
                    return plane;
                break;
            case CodeJumpPlane.Implementations:
                // Functions, methods, constructors, destructors, fields, variables and parameters
                // keep Implementations outright. Any other kind becomes Overrides if overrides are
                // indexed, so such a kind asking for Implementations gets Overrides.
                switch (kind)
                {
                    case SymbolKind.Function:
                    case SymbolKind.Method:
                    case SymbolKind.Constructor:
                    case SymbolKind.Destructor:
                    case SymbolKind.Field:
                    case SymbolKind.Variable:
                    case SymbolKind.StaticField:
                    case SymbolKind.Parameter:
                        return CodeJumpPlane.Implementations;
                }
                if ((indexKinds & SourceFileSession.IndexKind.Override) != 0)
                    return CodeJumpPlane.Overrides;
                break;
        }
        return CodeJumpPlane.References;
    }

    public static string GetPlaneName(CodeJumpPlane plane, SymbolKind kind)
    {
        switch (plane)
        {
            case CodeJumpPlane.References:
                return "references";
            case CodeJumpPlane.Calls:
                return "calls";
            case CodeJumpPlane.Overrides:
                return "overrides";
            case CodeJumpPlane.Inheritance:
                return "children";
            case CodeJumpPlane.DataUses:
                return "uses";
            case CodeJumpPlane.Implementations:
                // When IsCallableKind is true for the kind, the plane is named "assigned
                // pointers".
                if (CallHierarchyTree.IsCallableKind(kind))
                    return "assigned pointers";
                return "implementations";
            default:
                return null;
        }
    }

    /// <summary>
    /// incoming picks the text for one direction. DataUses has one text for both directions, and
    /// References or any other plane gives null.
    /// </summary>
    public static string GetEmptyMessage(CodeJumpPlane plane, bool incoming)
    {
        switch (plane)
        {
            case CodeJumpPlane.Inheritance:
                return incoming ? "no parent classes found" : "no child classes found";
            case CodeJumpPlane.Overrides:
                return incoming ? "no overridden methods found" : "no overriding methods found";
            case CodeJumpPlane.Calls:
                return incoming ? "no incoming calls found" : "no outgoing calls found";
            case CodeJumpPlane.DataUses:
                return "no data use entries found";
            case CodeJumpPlane.Implementations:
                return incoming ? "no relevant function pointers found" : "no implementations found";
            default:
                return null;
        }
    }

    /// <summary>
    /// Joins the two counts as "N noun and M noun", leaving out a zero count. For Calls with
    /// primaryCount 2 and secondaryCount 1 this gives "2 outgoing calls and 1 incoming call",
    /// prefixed with "Found " when addPrefix is set.
    /// </summary>
    public static string DescribeResults(SymbolKind kind, CodeJumpPlane plane, int primaryCount, int secondaryCount, bool addPrefix)
    {
        CountLabel primary, secondary;
        string emptyText;
        switch (plane)
        {
            case CodeJumpPlane.References:
                secondary = new CountLabel("reference");
                primary = secondary;
                emptyText = "no references";
                break;
            case CodeJumpPlane.Inheritance:
                primary = new CountLabel("base class", "base classes");
                secondary = new CountLabel("child class", "child classes");
                emptyText = "no base/child classes";
                break;
            case CodeJumpPlane.Overrides:
                primary = new CountLabel("overridden method");
                secondary = new CountLabel("overriding method");
                emptyText = "no overrides";
                break;
            case CodeJumpPlane.Calls:
                secondary = new CountLabel("incoming call");
                primary = new CountLabel("outgoing call");
                emptyText = "no calls";
                break;
            case CodeJumpPlane.DataUses:
                primary = new CountLabel("data use");
                secondary = new CountLabel("data use");
                emptyText = "no data uses";
                break;
            case CodeJumpPlane.Implementations:
                if (CallHierarchyTree.IsCallableKind(kind))
                {
                    primary = new CountLabel("assigned pointer");
                    secondary = new CountLabel("assigned pointer");
                    emptyText = "no assigned pointers";
                }
                else
                {
                    primary = new CountLabel("implementation");
                    secondary = new CountLabel("implementation");
                    emptyText = "no implementations";
                }
                break;
            default:
                // An unknown plane returns an empty string without the "Found" prefix.
                return "";
        }

        // Format returns null for a zero count and WhereNotNullArray filters the pair. When both
        // counts are zero the join is therefore empty and emptyText is used instead.
        string text = string.Join(" and ", DataExtensions.WhereNotNullArray<string>(new string[] { primary.Format(primaryCount, true), secondary.Format(secondaryCount, true) }));
        if (text == "")
            text = emptyText;
        if (addPrefix)
            text = "Found " + text;
        return text;
    }

    /// <summary>
    /// Maps each plane to the link kind of the same name. Any other value throws.
    /// </summary>
    public static CodeMapLinkKind ToLinkKind(CodeJumpPlane plane)
    {
        switch (plane)
        {
            case CodeJumpPlane.References:
                return CodeMapLinkKind.References;
            case CodeJumpPlane.Calls:
                return CodeMapLinkKind.Calls;
            case CodeJumpPlane.Overrides:
                return CodeMapLinkKind.Overrides;
            case CodeJumpPlane.Inheritance:
                return CodeMapLinkKind.Inheritance;
            case CodeJumpPlane.DataUses:
                return CodeMapLinkKind.DataUses;
            case CodeJumpPlane.Implementations:
                return CodeMapLinkKind.Implementations;
            default:
                throw new Exception("Unsupported CodeJump plane");
        }
    }

    /// <summary>
    /// A noun pair for printing counts, where a null plural means the singular plus "s".
    /// </summary>
    private struct CountLabel
    {
        public readonly string Singular;
        public readonly string Plural;

        public CountLabel(string singular, string plural = null)
        {
            Singular = singular;
            Plural = plural;
        }

        public string Format(int count, bool skipZero = true)
        {
            if (count == 0 && skipZero)
                return null;

            // A count of one uses the singular, while zero (when not skipped) and larger counts
            // use the plural. ("base class", "base classes") with 3 gives "3 base classes", and
            // ("reference") with 2 gives "2 references".
            string noun = count == 1 ? Singular : (Plural ?? Singular + "s");
            return count.ToString() + " " + noun;
        }
    }
}
