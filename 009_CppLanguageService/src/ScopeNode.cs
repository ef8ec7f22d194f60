/*
 * Keeps a doubly linked chain of scopes and computes stop positions for each scope from the code
 * engine's parse of its file. ComputeStops finds the scope's class entry, using the global class
 * when QualifiedName is null, and collects its members' scope ids. It turns those ids' line ranges
 * into start and end points, bounded by limit when the scope is in the session's own file. The
 * stops and the enclosing range are cached on the node, so only the first call's session and limit
 * take effect.
 */
using System;
using System.Collections.Generic;

internal class ScopeNode
{
    List<StopPoint> stops;
    public ScopeNode Next;
    public ScopeNode Previous;
    public readonly CodeModel2.SourceFile Source;
    /// <summary>
    /// Replaced only when a named scope finds a line range with its own id that covers its line.
    /// Otherwise this initial value is returned with the stops.
    /// </summary>
    DebugData.LineTable.LineRange range = new DebugData.LineTable.LineRange(uint.MaxValue, 0, 0);

    public ScopeNode(CodeModel2.SourceFile source)
    {
        Source = source;
    }

    public ScopeNode(string fileName)
    {
        Source.Name = "(global scope)";
        Source.FilePath = fileName;
    }

    public KeyValuePair<List<StopPoint>, DebugData.LineTable.LineRange> ComputeStops(SourceFileSession session, int limit)
    {
        if (stops != null)
            return new KeyValuePair<List<StopPoint>, DebugData.LineTable.LineRange>(stops, range);

        // Uses the scope's own file and falls back to the session's file when that path is empty.
        string fileName = Source.FilePath;
        if (string.IsNullOrEmpty(fileName))
            fileName = session.FilePath;

        SourceText text = session.CodeEngine.GetSourceText(fileName);
        ParseFlags flags = ParseFlags.Symbols | ParseFlags.Classes | ParseFlags.LineTable | ParseFlags.Scopes;
        using (SearchEngineHandle handle = session.CodeEngine.ParseFile(session.MasterTU, fileName, flags, text))
        {
            SourceInsights insights = handle != null ? handle.Context : null;
            // A missing parse handle or any missing table aborts with an exception that names the
            // session's file.
            if (insights == null || insights.rdbInfo == null || insights.rdbInfo.Classes == null || insights.rdbInfo.Lines == null || insights.rdbInfo.Symbols == null)
                throw new Exception("Failed to parse " + session.FilePath);

            List<StopPoint> result = new List<StopPoint>();
            Dictionary<uint, bool> ownedScopes = new Dictionary<uint, bool>();
            DebugData.ClassInfo.ClassMember scope;
            bool sameFile;
            int end;

            if (Source.QualifiedName == null)
                scope = insights.rdbInfo.Classes.Global;
            else
            {
                // Symbols are searched linearly for the first exact qualified-name match, with
                // uint.MaxValue marking no match. The TryGetValue result is not checked, so if no
                // class entry exists, scope keeps its default value.
                uint key = uint.MaxValue;
                foreach (KeyValuePair<uint, DebugData.SymbolInfo> entry in insights.rdbInfo.Symbols)
                {
                    if (entry.Value.Name == Source.QualifiedName)
                    {
                        key = entry.Key;
                        break;
                    }
                }
                if (key == uint.MaxValue)
                    throw new Exception("Failed to locate '" + Source.QualifiedName + "' in " + session.FilePath);
                insights.rdbInfo.Classes.Members.TryGetValue(key, out scope);
            }

            if (scope.Members != null)
            {
                foreach (DebugData.ClassInfo.ClassMember.MemberEntry member in scope.Members)
                    ownedScopes[member.ScopeId] = true;
            }

            if (Source.QualifiedName != null)
            {
                // The enclosing range is the first range with the scope's own id that contains the
                // source line.
                foreach (DebugData.LineTable.LineRange lineRange in insights.rdbInfo.Lines.Ranges)
                {
                    if (lineRange.ScopeId == scope.ScopeId && lineRange.Start <= Source.Line && lineRange.End >= Source.Line)
                    {
                        range = lineRange;
                        break;
                    }
                }
            }

            sameFile = DirectoryMatcher.IsSameFile(Source.FilePath, session.FilePath);
            end = 0;
            // Ranges are taken in table order, and an owned range is skipped if it starts before
            // the previous taken range ended. For a named scope, a range must also start at or
            // after the source line and lie inside the enclosing range when one was found. Only
            // the first kept range adds a start point, while each kept range adds an end point. In
            // the same file, points at or past limit are dropped: with limit 50, range 40 to 60
            // adds only a start at 40.
            foreach (DebugData.LineTable.LineRange lineRange in insights.rdbInfo.Lines.Ranges)
            {
                if (ownedScopes.ContainsKey(lineRange.ScopeId) && lineRange.Start >= end)
                {
                    end = lineRange.End;
                    if (Source.QualifiedName == null || lineRange.Start >= Source.Line && (range.ScopeId == uint.MaxValue || lineRange.Start >= range.Start && lineRange.End <= range.End))
                    {
                        if (result.Count == 0)
                        {
                            if (!sameFile || lineRange.Start < limit)
                                result.Add(new StopPoint { Position = lineRange.Start, IsStart = true });
                        }
                        if (!sameFile || lineRange.End < limit)
                            result.Add(new StopPoint { Position = lineRange.End, IsStart = false });
                    }
                }
            }

            // When nothing was kept, the global scope gets a single end point at int.MaxValue. A
            // named scope instead gets the end of each of its own ranges, marked as a start point.
            if (result.Count == 0)
            {
                if (Source.QualifiedName == null)
                    result.Add(new StopPoint { Position = int.MaxValue, IsStart = false });
                else
                {
                    foreach (DebugData.LineTable.LineRange lineRange in insights.rdbInfo.Lines.Ranges)
                    {
                        if (lineRange.ScopeId == scope.ScopeId)
                            result.Add(new StopPoint { Position = lineRange.End, IsStart = true });
                    }
                }
            }
            stops = result;
            return new KeyValuePair<List<StopPoint>, DebugData.LineTable.LineRange>(stops, range);
        }
    }

    /// <summary>
    /// Links the nodes in array order through Previous and Next and appends a global-scope node
    /// last when asked. It returns the head, which is null for an empty array without a global
    /// scope.
    /// </summary>
    public static ScopeNode BuildChain(CodeModel2.SourceFile[] sources, bool addGlobalScope, string fileName)
    {
        ScopeNode last = null;
        ScopeNode head = null;
        foreach (CodeModel2.SourceFile source in sources)
        {
            ScopeNode node = new ScopeNode(source);
            if (head == null)
                head = node;
            node.Previous = last;
            if (last != null)
                last.Next = node;
            last = node;
        }
        if (addGlobalScope)
        {
            ScopeNode node = new ScopeNode(fileName);
            if (head == null)
                head = node;
            node.Previous = last;
            if (last != null)
                last.Next = node;
            last = node;
        }
        return head;
    }

    public struct StopPoint
    {
        public int Position;
        public bool IsStart;
    }
}
