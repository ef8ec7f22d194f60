/*
 * Collects identifier spans from a call graph so that editor features can look up the identifier
 * under a cursor. The constructor maps each graph symbol to source coordinates, measures the
 * identifier that starts there and keeps the result as a SpanEntry. It also keeps ImplementInfo
 * records keyed by byte offset. TryMatchPosition and SeekTo share a cursor index into the span
 * list. GetSpanAt, TryResolveFlatSpan and TryCreateImplementation use these to return a span or
 * build a smart tag, and they return default or null whenever any check fails.
 */
using System.Collections.Generic;
using System.Text;
using Microsoft.VisualStudio.TextManager.Interop;

internal class CodeSpanResolver
{
  public CodeSpanResolver(SourceText source, CallGraph graph, FixItAnalysis fixItAnalysis)
  {
    analysis = fixItAnalysis;
    // Each symbol is paired with its h value so that FixItAnalysis.o can return coordinates and a
    // character offset for it along with the symbol itself.
    List<FixItAnalysis.SourceLinePair<int, CallGraph.SymbolRef>> list = new List<FixItAnalysis.SourceLinePair<int, CallGraph.SymbolRef>>();
    foreach (CallGraph.SymbolRef item in graph.j.a)
    {
      list.Add(new FixItAnalysis.SourceLinePair<int, CallGraph.SymbolRef>(item.h, item));
    }
    int length = source.Text.Length;
    using (IEnumerator<FixItAnalysis.SourceLinePair<KeyValuePair<ZalmeZa.SourceCoordinates, int>, CallGraph.SymbolRef>> enumerator = FixItAnalysis.o<CallGraph.SymbolRef>(source, list).GetEnumerator())
    {
      while (enumerator.MoveNext())
      {
        FixItAnalysis.SourceLinePair<KeyValuePair<ZalmeZa.SourceCoordinates, int>, CallGraph.SymbolRef> current = enumerator.Current;
        int value = current.a.Value;
        // Entries are skipped when their offset is past the end of the text or when no identifier
        // character starts there, so every stored span has a length of at least one.
        if (value >= length)
        {
          continue;
        }
        int num = value;
        while (num < length && Tokenizer.h(source.Text[num]))
        {
          num++;
        }
        int num2 = num - value;
        if (num2 == 0)
        {
          continue;
        }
        CallGraph.IdentifierName identifier;
        // A symbol of kind 8 whose f is uint.MaxValue has no entry in graph.q, so its identifier
        // is built from the matched text. Any other symbol missing from q is dropped.
        if (current.b.d() == (SymbolKind)8 && current.b.f == uint.MaxValue)
        {
          identifier = new CallGraph.IdentifierName(source.Text.Substring(value, num2), null);
        }
        else
        {
          if (!graph.q.TryGetValue(current.b.f, out identifier))
          {
            continue;
          }
        }
        ZalmeZa.SourceCoordinates key = current.a.Key;
        // The span stays on one line and is widened only by the identifier's length: a key of
        // (3,5) and a length of 4 give (3,5)-(3,9).
        SourceSpan range = new SourceSpan(key, key + new CoordinateOffset
        {
          d = 0, 
          e = num2
        });
        spans.Add(new SpanEntry(current.b, range, source.Text.Substring(value, num2), identifier));
      }
    }
    // These entries work on raw bytes rather than on source.Text. Their key is the byte index, and
    // a later entry with the same index replaces an earlier one.
    foreach (CallGraph.a.b item2 in graph.j.d)
    {
      int index = item2.b;
      if (index >= source.Bytes.Length)
      {
        continue;
      }
      int num3 = index;
      while (num3 < source.Bytes.Length && Tokenizer.h((char)source.Bytes[num3]))
      {
        num3++;
      }
      int count = num3 - index;
      if (count != 0)
      {
        implementations[item2.b] = new ImplementInfo(item2, Encoding.UTF8.GetString(source.Bytes, index, count));
      }
    }
  }

  /// <summary>
  /// Tries the exact position, then one character before it (Before), then one character after it
  /// (After). On success the step is added back, so the caller sees the caret's own offset and
  /// learns which neighbour matched.
  /// </summary>
  bool TryMatchPosition(ref ZalmeZa.SourceCoordinates position, out Boundary boundary)
  {
    boundary = Boundary.None2;
    if (analysis.d1(ref position, SourceChangeTracker.MappingMode.Default))
    {
      return true;
    }
    if (position.CharOffset > 0)
    {
      position.CharOffset--;
      if (analysis.d1(ref position, SourceChangeTracker.MappingMode.Default))
      {
        boundary = Boundary.Before;
        position.CharOffset++;
        return true;
      }
      position.CharOffset++;
    }
    position.CharOffset++;
    if (analysis.d1(ref position, SourceChangeTracker.MappingMode.Default))
    {
      boundary = Boundary.After;
      position.CharOffset--;
      return true;
    }
    position.CharOffset--;
    return false;
  }

  /// <summary>
  /// Moves currentIndex linearly from where the last lookup left it. This relies on spans being in
  /// ascending order and on callers having checked that the list is not empty.
  /// </summary>
  void SeekTo(ZalmeZa.SourceCoordinates primary)
  {
    if (currentIndex < 0 || currentIndex >= spans.Count)
    {
      currentIndex = 0;
      lastPosition = new ZalmeZa.SourceCoordinates(0, 0);
    }
    if (primary < spans[currentIndex].Range.c)
    {
      // Going backwards stops at index 0, even when the position lies before the first span.
      while (primary < spans[currentIndex].Range.c)
      {
        if (currentIndex <= 0)
        {
          return;
        }
        currentIndex--;
      }
    }
    else if (primary > spans[currentIndex].Range.i)
    {
      // Going forwards stops at the last span, so a position after every span leaves the index on
      // the last entry. Callers then reject it with their own bounds check.
      while (primary > spans[currentIndex].Range.i && currentIndex < spans.Count - 1)
      {
        currentIndex++;
      }
    }
  }

  /// <summary>
  /// Returns the single-line span containing the cursor, or an empty entry when no span contains
  /// it.
  /// </summary>
  internal SpanEntry GetSpanAt(Microsoft.VisualStudio.Package.Source buffer, SourceFileSession session, ZalmeZa.SourceCoordinates cursor)
  {
    if (spans.Count == 0)
    {
      return default(SpanEntry);
    }
    ZalmeZa.SourceCoordinates primary = cursor;
    Boundary boundary;
    if (!TryMatchPosition(ref primary, out boundary))
    {
      return default(SpanEntry);
    }
    this.SeekTo(primary);
    SourceSpan span = spans[currentIndex].Range;
    if (!span.e())
    {
      return default(SpanEntry);
    }
    if (primary < span.c || primary > span.i)
    {
      return default(SpanEntry);
    }
    if (span.i.Line != span.c.Line)
    {
      return default(SpanEntry);
    }
    return spans[currentIndex];
  }

  /// <summary>
  /// Decides whether an edit on one line, at a caret that touches an identifier span, should
  /// produce a rename tag, and returns that tag.
  /// </summary>
  internal ChangeDrivenSmartTag TryResolveFlatSpan(Microsoft.VisualStudio.Package.Source buffer, SourceFileSession session, ISourceText text, out GalleRio.FlatSpan span)
  {
    span = default(GalleRio.FlatSpan);
    if (this.spans.Count == 0)
    {
      return null;
    }
    if (text.f.Line != text.c.Line || text.f.Line != text.b.Line)
    {
      return null;
    }
    ZalmeZa.SourceCoordinates primary = text.f;
    Boundary boundary;
    if (!TryMatchPosition(ref primary, out boundary))
    {
      return null;
    }
    this.SeekTo(primary);
    SourceSpan span2 = this.spans[currentIndex].Range;
    if (!span2.e())
    {
      return null;
    }
    if (primary < span2.c || primary > span2.i)
    {
      return null;
    }
    if (span2.i.Line != span2.c.Line)
    {
      return null;
    }
    // num is the span's length, num2 is the change in length between text.b and text.c, and num3
    // is the caret's offset inside the span.
    int num = span2.i.CharOffset - span2.c.CharOffset;
    int num2 = text.c.CharOffset - text.b.CharOffset;
    int num3 = primary.CharOffset - span2.c.CharOffset;
    if (num3 < 0)
    {
      return null;
    }
    // At the end of the identifier, the character before the caret must match exactly; otherwise
    // the caret is not attached to this identifier.
    if (num3 == num)
    {
      ZalmeZa.SourceCoordinates sc = text.f + new CoordinateOffset
      {
        d = 0, 
        e = -1
      };
      Boundary _;
      if (!TryMatchPosition(ref sc, out _) || _ != Boundary.None2)
      {
        return null;
      }
    }
    else if (num3 == 0)
    {
      if (boundary == Boundary.Before)
      {
        return null;
      }
      ZalmeZa.SourceCoordinates sourceCoordinates = analysis.q1(primary + new CoordinateOffset
      {
        d = 0, 
        e = -1
      }, SourceChangeTracker.MappingMode.Default);
      if (!sourceCoordinates.Valid)
      {
        return null;
      }
    }
    // A Before match is accepted only at the end of the span and an After match only at its start.
    // For example, with a span of length 3 and a Before match, num3 must be 3.
    switch (boundary)
    {
    case Boundary.Before:
      if (num3 != num)
      {
        return null;
      }
      break;
    case Boundary.After:
      if (num3 != 0)
      {
        return null;
      }
      break;
    }
    // Being at the end of the span with no growth in length means nothing was added to the
    // identifier.
    if (primary == span2.i && num2 <= 0)
    {
      return null;
    }
    // Moves back by num3 to the identifier's start. With text.f at column 12 and num3 at 3,
    // basePos is at column 9, and the tag then covers num + num2 characters.
    ZalmeZa.SourceCoordinates basePos = text.f + new CoordinateOffset
    {
      d = 0, 
      e = -num3
    };
    RenameSmartTag ar = new RenameSmartTag(this.spans[currentIndex], buffer, session, basePos, num + num2);
    if (ar.IsUnchanged)
    {
      return null;
    }
    span = ar.Span;
    return ar;
  }

  /// <summary>
  /// Returns an implement-interface tag when position maps to a byte offset recorded in
  /// implementations and the node at that offset is of kind 15 with a non-null g.
  /// </summary>
  public ActiveSmartTag TryCreateImplementation(Microsoft.VisualStudio.Package.Source buffer, IVsTextView e, SourceFileSession session, ZalmeZa.SourceCoordinates position, out GalleRio.FlatSpan span)
  {
    int offset = analysis.b1(position, SourceChangeTracker.MappingMode.Default);
    span = default(GalleRio.FlatSpan);
    // A result of -1 from b1 means the position has no mapping in the analysis.
    if (offset == -1)
    {
      return null;
    }
    ImplementInfo value;
    if (implementations.TryGetValue(offset, out value))
    {
      if (analysis.j == null || analysis.j.m == null)
      {
        return null;
      }

      // Every index in the source entry is resolved through analysis.j.w. This happens before the
      // remaining checks, so that work is lost whenever a later check returns null.
      CallGraph.IdentifierName[] method = Enumerables.Selector<uint, CallGraph.IdentifierName>(value.Source.a, ResolveNode);
      CallGraph.EntityRangeBlock.EntityRange result = analysis.j.d(offset);
      if (!result.c())
      {
        return null;
      }
      analysis.j.v().TryGetValue(result.d, out var value2);
      if (value2.b != (SymbolKind)15)
      {
        return null;
      }
      CallGraph.IdentifierName nodeByGlobalIndex = analysis.j.w(result.d);
      if (nodeByGlobalIndex.g == null)
      {
        return null;
      }
      span = TextBufferHelpers.ToFlatSpan(position, value.Text.Length, buffer);
      return new ImplementInterfaceSmartTag(buffer, e, position, value.Source, nodeByGlobalIndex, value.Text, method, session);
    }
    return null;
  }

  private CallGraph.IdentifierName ResolveNode(uint index)
  {
    return analysis.j.w(index);
  }

  /// <summary>
  /// Shared by SeekTo and its callers, so each lookup starts from the span found by the previous
  /// one.
  /// </summary>
  int currentIndex;

  ZalmeZa.SourceCoordinates lastPosition;

  readonly FixItAnalysis analysis;

  List<SpanEntry> spans = new List<SpanEntry>();

  /// <summary>
  /// Keyed by byte offset into source.Bytes, the same offset that TryCreateImplementation gets from
  /// analysis.b1.
  /// </summary>
  Dictionary<int, ImplementInfo> implementations = new Dictionary<int, ImplementInfo>();

  public struct SpanEntry
  {
    public readonly CallGraph.SymbolRef Node;

    public readonly SourceSpan Range;

    public string Text;

    public readonly CallGraph.IdentifierName Resolved;

    public SpanEntry(CallGraph.SymbolRef node, SourceSpan range, string text, CallGraph.IdentifierName resolved)
    {
      this.Node = node;
      this.Range = range;
      this.Text = text;
      this.Resolved = resolved;
    }

    public override string ToString()
    {
      return string.Format("{0}: {1} = {2}", new object[]
      {
        this.Text, 
        this.Node.d(), 
        this.Resolved.a()
      });
    }
  }

  public struct ImplementInfo
  {
    public readonly CallGraph.a.b Source;

    public readonly string Text;

    public ImplementInfo(CallGraph.a.b source, string text)
    {
      this.Source = source;
      this.Text = text;
    }

    public override string ToString()
    {
      return "(Implement " + this.Text + ")";
    }
  }

  /// <summary>
  /// None2 means the position matched exactly, without moving one character either way.
  /// </summary>
  enum Boundary
  {
    None2,
    Before,
    After
  }
}
