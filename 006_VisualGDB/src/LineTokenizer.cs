/*
 * Splits each line of a TextBuffer into segments by running a caller-supplied TokenMatcher. An
 * integer state carries from the end of one line into the next. It also links opening and closing
 * marker segments of the same group into pairs. Rebuild tokenizes the whole buffer. After an edit,
 * UpdateAfterEdit resizes the line list, and Retokenize re-runs the matcher only until the carried
 * state agrees again with the state stored on a following line. Pairing first runs a stack match
 * inside the rewritten range, then searches outward across lines for leftover markers; segments
 * whose partner was lost are collected in a PendingSet.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Синтаксический анализатор
/// </summary>
public class LineTokenizer
{
    /// <summary>
    /// Buffer the lines are read from; when it is null, Rebuild leaves the line list empty.
    /// </summary>
    TextBuffer document;
    /// <summary>
    /// Incremented once per RepairPairs call; a segment whose version equals it has already been
    /// searched in this pass, so FindPairAcrossLines does not visit it twice.
    /// </summary>
    int pairingPass;
    /// <summary>
    /// One LineInfo per buffer line, kept at the same position as that line; each entry's index
    /// field is renumbered after inserts and removals.
    /// </summary>
    List<LineInfo> lines = new List<LineInfo>();
    /// <summary>
    /// Markers that lost or never found a partner across edits; Rebuild replaces it and Initialize
    /// clears it.
    /// </summary>
    PendingSet pending = new PendingSet();

    /// <summary>
    /// Инициализирует экземпляр класса <see cref="LineTokenizer"/>
    /// </summary>
    public LineTokenizer(TextBuffer document, TokenMatcher matcher)
    {
        Initialize(document, matcher);
    }

    public TextBuffer Document
    {
        get { return document; }
    }

    public LineTokenizer()
    {
    }

    /// <summary>
    /// Builds the LineInfo for one line. The line's entry state is stored as its generation, and
    /// the matcher both fills the line and writes, through the ref parameter, the state the next
    /// line starts with.
    /// </summary>
    LineInfo TokenizeLine(int LineIndex, TokenMatcher matcher, string text, ref int state)
    {
        LineInfo info = new LineInfo(LineIndex, state);
        // With no matcher, or when it returns false, the whole text becomes one plain segment
        // tagged with the current state; with a null matcher the state is not changed at all.
        if (matcher == null || !matcher(state, text, info, out state))
        {
            // An empty line gets no segments.
            if (text.Length > 0)
                info.AddSegment(state, 0, text.Length);
        }
        return info;
    }

    /// <summary>
    /// Сбрасывает список всех строк и производит анализ синтаксиса заново
    /// </summary>
    public void Rebuild(TokenMatcher matcher)
    {
        // Old pairs and pending markers are discarded rather than detached, since every LineInfo
        // is replaced.
        lines.Clear();
        pending = new PendingSet();
        if (document == null)
            return;

        // State threads through the loop in order, so line n is always tokenized with the state
        // left by line n-1.
        int state = 0;
        int Counter = 0;
        foreach (string Line in document)
            lines.Add(TokenizeLine(Counter++, matcher, Line, ref state));

        // Passing null discards unmatched markers instead of recording them.
        PairAll(null);
    }

    /// <summary>
    /// Returns how many lines were re-tokenized, or 0 when firstLine is past the end of the list.
    /// </summary>
    int Retokenize(int firstLine, int lastLine, TokenMatcher matcher, PendingSet unmatched)
    {
        if (firstLine >= lines.Count)
            return 0;

        // Starts from the entry state stored on firstLine, which is why inserted placeholders are
        // given a generation.
        int state = lines[firstLine].generation;
        int LineIndex = firstLine;
        for (; LineIndex < document.LineCount; LineIndex++)
        {
            if (LineIndex > lastLine && state == lines[LineIndex].generation)
                break;

            // Invalidating the old LineInfo unlinks its pairs and puts any partner on a live line
            // into unmatched before the entry is replaced.
            if (lines[LineIndex] != null)
                lines[LineIndex].Invalidate(unmatched);

            lines[LineIndex] = TokenizeLine(LineIndex, matcher, document.GetLine(LineIndex), ref state);
        }

        // Re-pairs only the lines actually rewritten; LineIndex is one past the last of them.
        RepairPairs(firstLine, LineIndex - 1, unmatched);
        return LineIndex - firstLine;
    }

    /// <summary>
    /// Производит анализ синтаксиса, начиная с указанной строки
    /// </summary>
    public int ReparseFrom(int LineIndex, TokenMatcher matcher)
    {
        // Re-tokenizes from a single line; Retokenize extends the range for as long as the carried
        // state keeps differing.
        return Retokenize(LineIndex, LineIndex, matcher, pending);
    }

    /// <summary>
    /// Обновляет список строк после изменения текста и производит анализ синтаксиса
    /// </summary>
    public void UpdateAfterEdit(int firstLine, int oldCount, int newCount, TokenMatcher matcher)
    {
        // Shrinking drops the oldCount - newCount lines that start at firstLine. They are
        // invalidated first, so their partners on other lines land in pending.
        if (oldCount > newCount)
        {
            for (int i = 0; i < oldCount - newCount; i++)
                lines[firstLine + i].Invalidate(pending);

            lines.RemoveRange(firstLine, oldCount - newCount);
        }
        else if (oldCount < newCount)
        {
            int added = newCount - oldCount;
            // Inserted placeholders start with the state of the line they displace; Retokenize replaces them.
            int seed = firstLine < lines.Count ? lines[firstLine].generation : 0;
            // Null slots are inserted first and then filled, so every slot holds a LineInfo before
            // Retokenize reads its generation.
            lines.InsertRange(firstLine, new LineInfo[added]);
            for (int i = firstLine; i < firstLine + added; i++)
                lines[i] = new LineInfo(i, seed);
        }

        // Keeps each LineInfo.index, and with it each Segment.LineNumber, equal to the list
        // position.
        for (int i = firstLine; i < lines.Count; i++)
            lines[i].index = i;

        // lastLine is one past the new lines, so the line after the edit is always rewritten too
        // before the state comparison can stop the loop.
        Retokenize(firstLine, firstLine + newCount, matcher, pending);
    }

    /// <summary>
    /// Returns the line's own list, which is replaced when the line is re-tokenized.
    /// </summary>
    public List<Segment> GetSegments(int LineIndex)
    {
        return lines[LineIndex].Segments;
    }

    public int LineCount
    {
        get { return lines.Count; }
    }

    /// <summary>
    /// Returns the index of a segment containing position, with both ends inclusive. Otherwise bias
    /// picks a neighbour, and -1 means nothing fits. Example with segments [0,3] and [5,8] at
    /// position 4: Previous and Nearest return 0, because it ends before 4 and the next one starts
    /// after 4; Next2 returns 1.
    /// </summary>
    public int FindSegmentIndex(List<Segment> segments, int position, SearchBias bias)
    {
        for (int i = 0; i < segments.Count; i++)
            if (segments[i].start <= position && segments[i].end >= position)
                return i;

        for (int i = 0; i < segments.Count; i++)
        {
            switch (bias)
            {
                case SearchBias.Previous:
                case SearchBias.Nearest:
                    // Picks the last segment ending at or before position, the one whose successor
                    // starts at or after it.
                    if (segments[i].end <= position)
                        if (i == segments.Count - 1 || segments[i + 1].start >= position)
                            return i;
                    break;
                case SearchBias.Next2:
                    if (segments[i].start >= position)
                        return i;
                    break;
                case SearchBias.Contains:
                    if (segments[i].start < position && segments[i].end >= position)
                        return i;
                    break;
            }
        }

        // Nearest falls back to the last segment. Example: a single segment [5,8] with position 2
        // returns 0.
        if (bias == SearchBias.Nearest && segments.Count != 0)
            return segments.Count - 1;

        return -1;
    }

    /// <summary>
    /// Returns null for a line index outside the list or when FindSegmentIndex finds nothing.
    /// </summary>
    public Segment FindSegment(int LineIndex, int position, SearchBias bias)
    {
        if (LineIndex < 0 || LineIndex >= lines.Count)
            return null;

        LineInfo info = lines[LineIndex];
        int index = FindSegmentIndex(info.Segments, position, bias);
        if (index != -1)
            return info.Segments[index];

        return null;
    }

    public Segment FindSegmentAt(int LineIndex, int position)
    {
        return FindSegment(LineIndex, position, SearchBias.Nearest);
    }

    void PairAll(PendingSet unmatched)
    {
        PairRange(unmatched, 0, lines.Count - 1);
    }

    /// <summary>
    /// Clears every pair in the range, then matches markers in text order with a stack. A closing
    /// marker is recorded in unmatched when the stack is empty or when the popped opening has
    /// another group; in that second case the popped opening leaves the stack without being
    /// recorded. Openings still on the stack at the end are recorded. With unmatched null, nothing
    /// is recorded.
    /// </summary>
    void PairRange(PendingSet unmatched, int firstLine, int lastLine)
    {
        Stack<Segment> opened = new Stack<Segment>();

        for (int i = firstLine; i <= lastLine; i++)
            foreach (Segment segment in lines[i].Segments)
                segment.ResetPair();

        for (int i = firstLine; i <= lastLine; i++)
        {
            foreach (Segment segment in lines[i].Segments)
            {
                if (segment.role != Segment.SegmentRole.Marker)
                    continue;

                if (segment.isOpening)
                    opened.Push(segment);
                else if (opened.Count == 0)
                {
                    if (unmatched != null)
                        unmatched.Add(segment);
                }
                else
                {
                    Segment opening = opened.Pop();
                    if (opening.group != segment.group)
                    {
                        if (unmatched != null)
                            unmatched.Add(segment);
                    }
                    else
                        segment.LinkTo(opening);
                }
            }
        }

        if (unmatched != null)
            while (opened.Count > 0)
                unmatched.Add(opened.Pop());
    }

    /// <summary>
    /// Looks for a partner outside the stack match, scanning forward from an opening marker or
    /// backward from a closing one and crossing line boundaries. Returns false when either end of
    /// the document is reached or a nested marker cannot be paired.
    /// </summary>
    bool FindPairAcrossLines(Segment segment, Queue<Segment> queue)
    {
        // Already visited in this pass; returning false here also ends recursive searches that
        // lead back to this segment.
        if (segment.version == pairingPass)
            return false;

        segment.version = pairingPass;
        int step = segment.isOpening ? 1 : -1;
        int LineIndex = segment.LineNumber;
        // order is the segment's position in its line, so stepping by one walks to neighbouring
        // segments.
        int index = segment.order + step;

        while (true)
        {
            LineInfo info = lines[LineIndex];
            // Past the last segment: continue at the start of the next line, failing at the
            // document end.
            if (index >= info.Segments.Count)
            {
                index = 0;
                if (++LineIndex < lines.Count)
                    continue;
                return false;
            }

            // Before the first segment: continue at the last segment of the previous line; an
            // empty previous line yields -1 again and the loop steps back further.
            if (index < 0)
            {
                if (--LineIndex < 0)
                    return false;
                index = lines[LineIndex].Segments.Count - 1;
            }
            else
            {
                Segment candidate = info.Segments[index];
                if (candidate.role == Segment.SegmentRole.Marker)
                {
                    // A marker facing the same way is nested. It is paired first, recursively if
                    // needed, and the scan jumps past its partner so the nested block is skipped
                    // as a whole.
                    if (candidate.isOpening == segment.isOpening)
                    {
                        if (candidate.Pair == null && !FindPairAcrossLines(candidate, queue))
                            return false;

                        LineIndex = candidate.Pair.LineNumber;
                        index = candidate.Pair.order + (candidate.isOpening ? 1 : -1);
                        continue;
                    }

                    // An opposite marker of the same group is taken even if it is already paired;
                    // Detach puts its old partner on the queue so RepairPairs tries that one
                    // again.
                    if (candidate.group == segment.group && candidate.isOpening != segment.isOpening)
                    {
                        candidate.Detach(queue);
                        segment.LinkTo(candidate);
                        return true;
                    }
                }
                // Plain segments and opposite markers of another group are stepped over.
                index += step;
            }
        }
    }

    /// <summary>
    /// Pairs the rewritten range locally, then gives each leftover marker a cross-line search;
    /// markers that still have no partner are added to unmatched.
    /// </summary>
    void RepairPairs(int firstLine, int lastLine, PendingSet unmatched)
    {
        PendingSet local = new PendingSet();
        PairRange(local, firstLine, lastLine);
        // A new pass number lets every segment be searched once more.
        pairingPass++;

        // The queue can grow while it drains, because linking to an already paired marker enqueues
        // the displaced partner.
        Queue<Segment> queue = local.ToQueue();
        while (queue.Count > 0)
        {
            Segment segment = queue.Dequeue();
            // Segments on invalidated lines (LineNumber -1) and segments paired in the meantime
            // are skipped.
            if (segment.Pair == null && segment.LineNumber != -1 && !FindPairAcrossLines(segment, queue))
            {
                unmatched.Add(segment);
                continue;
            }
        }
    }

    /// <summary>
    /// Устанавливает текст и производит начальный анализ синтаксиса
    /// </summary>
    public void Initialize(TextBuffer document, TokenMatcher matcher)
    {
        pending.Clear();
        this.document = document;
        Rebuild(matcher);
        PairAll(null);
    }

    /// <summary>
    /// A set of segments backed by a dictionary, so adding the same segment twice keeps one entry.
    /// </summary>
    public class PendingSet
    {
        public void Add(Segment segment)
        {
            items[segment] = true;
        }

        /// <summary>
        /// Removes and returns whichever key the dictionary enumerates first.
        /// </summary>
        public Segment Take()
        {
            IEnumerator<Segment> enumerator = items.Keys.GetEnumerator();
            enumerator.MoveNext();
            Segment segment = enumerator.Current;
            items.Remove(segment);
            return segment;
        }

        public int Count
        {
            get { return items.Count; }
        }

        internal void Clear()
        {
            items.Clear();
        }

        /// <summary>
        /// Copies the current members into a queue; later additions to the set do not reach it.
        /// </summary>
        public Queue<Segment> ToQueue()
        {
            Queue<Segment> queue = new Queue<Segment>();
            foreach (Segment segment in items.Keys)
                queue.Enqueue(segment);
            return queue;
        }

        Dictionary<Segment, bool> items = new Dictionary<Segment, bool>();

        public PendingSet()
        {
        }
    }

    public class SegmentStyle
    {
        public readonly Boundary startBoundary;
        public readonly Boundary endBoundary;
        public readonly bool stretchesStart;
        public readonly bool stretchesEnd;
        public readonly Placement placement;
        public readonly string label;
        /// <summary>
        /// The constructor does not set it, so every instance has weight 1.
        /// </summary>
        public readonly int weight = 1;

        public SegmentStyle(Boundary startBoundary, Boundary endBoundary, bool stretchesStart, Placement placement, string label, bool stretchesEnd)
        {
            this.startBoundary = startBoundary;
            this.endBoundary = endBoundary;
            this.stretchesStart = stretchesStart;
            this.placement = placement;
            this.label = label;
            this.stretchesEnd = stretchesEnd;
        }

        public static SegmentStyle Ellipsis = new SegmentStyle(Boundary.Whole, Boundary.Whole, false, Placement.After, "...", true);
        public static SegmentStyle Empty = new SegmentStyle(Boundary.Start, Boundary.Start, false, Placement.Before, null, false);

        public enum Placement
        {
            Inside = 0,
            Before = 1,
            After = 2,
            Around = 3,
        }

        public enum Boundary
        {
            Start = 0,
            End = 1,
            Whole = 2,
        }
    }

    /// <summary>
    /// Per-line record handed to the matcher as ILineState; generation holds the state the line was
    /// tokenized with, and index becomes -1 once the line is invalidated.
    /// </summary>
    internal class LineInfo : ILineState
    {
        public int index;
        public readonly int generation;
        bool open = true;
        List<Segment> segments = new List<Segment>();

        public LineInfo(int index, int generation)
        {
            this.index = index;
            this.generation = generation;
        }

        /// <summary>
        /// After Close, both Add methods silently ignore further segments.
        /// </summary>
        public void Close()
        {
            open = false;
        }

        public void AddSegment(int tag, int start, int end)
        {
            if (!open)
                return;

            // Plain segments may be empty (start == end); styled ones must have positive length.
            if (start > end)
                throw new ArgumentException();

            // segments.Count becomes the segment's order, its position used when scanning
            // neighbours.
            segments.Add(new Segment(this, tag, start, end, segments.Count));
        }

        public void AddStyledSegment(int tag, int start, int end, int group, bool isOpening, SegmentStyle style)
        {
            if (!open)
                return;

            if (start >= end)
                throw new ArgumentException();

            segments.Add(new Segment(this, tag, start, end, group, isOpening, segments.Count, style));
        }

        public List<Segment> Segments
        {
            get { return segments; }
        }

        /// <summary>
        /// Setting index first makes partners on this same line look dead, so only partners on
        /// other live lines are reported to unmatched. Each segment is then unlinked and flagged
        /// committed.
        /// </summary>
        public void Invalidate(PendingSet unmatched)
        {
            index = -1;
            foreach (Segment segment in segments)
            {
                segment.Detach(unmatched);
                segment.Commit();
            }
        }

        int ILineState.LineIndex
        {
            get { return index; }
        }
    }

    /// <summary>
    /// A run of text in one line. Markers also carry a group, a direction and a partner link that
    /// LinkTo and Detach keep in both directions.
    /// </summary>
    public class Segment
    {
        internal readonly LineInfo owner;
        bool committed;
        public SegmentRole role;
        public int tag;
        public const int Unset = 0;
        public bool isOpening;
        Segment pair;
        public readonly int order;
        public readonly SegmentStyle style;
        public int start;
        public int end;
        /// <summary>
        /// Pass number of the last cross-line search that visited this segment.
        /// </summary>
        public int version;

        public bool IsCommitted
        {
            get { return committed; }
        }

        /// <summary>
        /// Stays -1 on plain segments; markers pair only within the same group.
        /// </summary>
        public int group = -1;

        internal Segment(LineInfo owner, int tag, int start, int end, int order)
        {
            this.owner = owner;
            this.role = SegmentRole.Plain;
            this.tag = tag;
            this.start = start;
            this.end = end;
            this.order = order;
        }

        internal Segment(LineInfo owner, int tag, int start, int end, int group, bool isOpening, int order, SegmentStyle style)
            : this(owner, tag, start, end, order)
        {
            this.role = SegmentRole.Marker;
            this.group = group;
            this.isOpening = isOpening;
            this.style = style;
        }

        public override string ToString()
        {
            return string.Format("Line {3}, {0} - {1}, length {2}", start, end, end - start, LineNumber);
        }

        /// <summary>
        /// Becomes -1 once the owning line has been invalidated.
        /// </summary>
        public int LineNumber
        {
            get { return owner.index; }
        }

        public TextBuffer.TextPosition StartPosition
        {
            get { return new TextBuffer.TextPosition(start, LineNumber); }
        }

        public TextBuffer.TextPosition EndPosition
        {
            get { return new TextBuffer.TextPosition(end, LineNumber); }
        }

        public Segment Pair
        {
            get { return pair; }
        }

        /// <summary>
        /// Links the two segments to each other and clears the back link of this segment's previous
        /// partner.
        /// </summary>
        internal void LinkTo(Segment other)
        {
            if (pair != null)
                pair.pair = null;

            pair = other;
            other.pair = this;
        }

        internal void ResetPair()
        {
            pair = null;
        }

        /// <summary>
        /// Breaks the link in both directions. A partner still on a live line is handed to target,
        /// which must be a PendingSet or a Queue&lt;Segment&gt;, or InvalidOperationException is
        /// thrown. A partner on an invalidated line is simply released.
        /// </summary>
        internal void Detach(object target)
        {
            if (pair != null)
            {
                if (pair.owner.index != -1)
                {
                    PendingSet set = target as PendingSet;
                    Queue<Segment> queue = target as Queue<Segment>;

                    if (set != null)
                        set.Add(pair);
                    else if (queue != null)
                        queue.Enqueue(pair);
                    else
                        throw new InvalidOperationException();
                }
                pair.pair = null;
            }
            pair = null;
        }

        internal void Commit()
        {
            committed = true;
        }

        public enum SegmentRole
        {
            Plain = 0,
            Marker = 1,
        }
    }

    /// <summary>
    /// Previous and Nearest share one search; Nearest adds the fallback to the last segment.
    /// </summary>
    public enum SearchBias
    {
        Previous = 0,
        Next2 = 1,
        Contains = 2,
        Nearest = 3,
    }

    /// <summary>
    /// Описывает строку, в которую анализатор синтаксиса добавляет блоки
    /// </summary>
    public interface ILineState
    {
        /// <summary>
        /// Добавляет блок (слово, разделитель, комментарий)
        /// </summary>
        void AddSegment(int tag, int start, int end);

        /// <summary>
        /// Добавляет парный блок (открывающий или закрывающий)
        /// </summary>
        void AddStyledSegment(int tag, int start, int end, int group, bool isOpening, SegmentStyle style);

        int LineIndex { get; }
    }

    /// <summary>
    /// Tokenizes one line starting from state. Returning false makes the tokenizer add one plain
    /// segment for the whole line; newState becomes the entry state of the following line.
    /// </summary>
    public delegate bool TokenMatcher(int state, string InputString, ILineState line, out int newState);
}
