/*
 * Reformats the indentation of C++ code in an editor buffer around a caret or range. FindScope
 * scans tokens from the caret to the nearest unmatched '{' and classifies that scope.
 * GetItemsInRange turns the text after that brace into formatter items. ApplyIndentation passes
 * each item a base step count and the nested IndentEngine, which collects pending indent requests
 * for tokens and lines. ComputeEdits then walks the line range once, turns those requests into
 * text replacements, and returns them sorted from the end of the buffer backwards.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.TextManager.Interop;
using ZalmeZa;
using CppEngine.Statements;

/// <summary>
/// Holds one scope result, the formatting settings and one IndentEngine; the engine's request lists
/// only grow, so an instance serves a single formatting pass.
/// </summary>
class IndentFormatter
{

    /// <summary>
    /// Kind of enclosing scope that FindScope reports; ApplyIndentation maps each kind to a base
    /// count of indent steps.
    /// </summary>
    public enum ScopeKind
    {
        /// <summary>
        /// Default is reported when no unmatched opening brace precedes the caret.
        /// </summary>
        None = 0,
        Block = 1,
        Default = 2,
        Case = 3,
        Namespace = 4
    }

    public struct ScopeInfo
    {
        /// <summary>
        /// Scope kind chosen by FindScope.
        /// </summary>
        public ScopeKind m_Extra;
        /// <summary>
        /// Leading whitespace of the line holding the opening brace; ComputeEdits uses it as the
        /// base that counted indents are added to.
        /// </summary>
        public string m_IndentationForFirstLine;
        /// <summary>
        /// True when the brace is not the first non-blank character of its line, e.g. for "    if
        /// (x) {" the brace sits at column 11 while the leading whitespace has length 4.
        /// </summary>
        public bool m_Reason;
        /// <summary>
        /// Start of the opening brace, or of the last token scanned when no brace was found;
        /// GetItemsInRange begins enumerating lines here.
        /// </summary>
        public SourceCoordinates m_FirstJoinExtendPoint;
    }
    readonly ScopeInfo m_CalcIndentationResults;
    readonly CppEngine.Statements.StatementFormattingSettings m_FmtSettings;
    readonly IndentFormatter.IndentEngine m_DynamicIndentationManager;

    /// <summary>
    /// Orders edits by start line, then start column, both descending, so that applying the list in
    /// order never shifts the coordinates of edits not yet applied; end positions are not compared.
    /// </summary>
    public static int CompareSpansDescending(KeyValuePair<TextSpan, string> a, KeyValuePair<TextSpan, string> b)
    {
        if (a.Key.iStartLine != b.Key.iStartLine)
            return -a.Key.iStartLine.CompareTo(b.Key.iStartLine);
        return -a.Key.iStartIndex.CompareTo(b.Key.iStartIndex);
    }

    public IndentFormatter(ScopeInfo calcIndentationResults, StatementFormattingSettings fs, int firstLine, int lastLine, FormattingOptions sm)
    {
        this.m_CalcIndentationResults = calcIndentationResults;
        this.m_FmtSettings = fs;
        // Parenthesis-based (dynamic) alignment is used only when it is enabled and existing
        // parameter indentation is not to be kept.
        m_DynamicIndentationManager = new IndentFormatter.IndentEngine(firstLine, lastLine, sm, fs.Indentation.EnableParenthesisBasedIndentation && !fs.Indentation.KeepExistingParameterIndentation);
    }

    /// <summary>
    /// Parses from the scope's start point and returns the items that lie fully inside the filter
    /// range, in parse order; an invalid filterStart or filterEnd leaves that side unbounded.
    /// </summary>
    public static List<IndentedItem> GetItemsInRange(DirectiveUtilities.LineTokenizer ed, bool forAtSymbols, ScopeInfo calcIndentationResults, ParseTree statBuilder, SourceCoordinates filterStart, SourceCoordinates filterEnd, bool limitedScope, StatementFormattingSettings fs, List<ParseTree.LineText> vars = null)
    {
        var gen = ed.EnumerateLines(calcIndentationResults.m_FirstJoinExtendPoint.Line, calcIndentationResults.m_FirstJoinExtendPoint.CharOffset, vars);
        var res = new List<IndentedItem>();
        // With limitedScope the end of the filter is also given to the formatter as a bound; -1
        // means no bound.
        using (ItemFormatter statementProducer = new ItemFormatter(statBuilder.e(gen, forAtSymbols, true), forAtSymbols, fs, null, limitedScope ? filterEnd.Line : -1, limitedScope ? filterEnd.CharOffset : -1))
        {
            statementProducer.n = limitedScope;
            statementProducer.c1 = limitedScope;
            IEnumerable<IndentedItem> items;
            // Without an enclosing brace the formatter's top-level sequence is used; otherwise the
            // items nested under the single result of k() are used.
            if (calcIndentationResults.m_Extra == ScopeKind.Default)
            {
                items = statementProducer.l();
            }
            else
            {
                IndentedItem ss = statementProducer.k();
                // No result from k() yields an empty list.
                if (ss == null)
                    return res;
                items = ss.a_4();
            }
            foreach (IndentedItem ste in items)
            {
                ParseTree.DirectiveLine firstCodeChild = ste.e_2();
                SourceCoordinates start = new SourceCoordinates(firstCodeChild.a.c, firstCodeChild.c.b);
                // Items that start before the filter are skipped, but scanning continues.
                if (filterStart.Valid && start < filterStart)
                    continue;
                ParseTree.DirectiveLine lastCodeChild = ste.c_2();
                SourceCoordinates end = new SourceCoordinates(lastCodeChild.a.c, lastCodeChild.c.b);
                // Scanning stops at the first item that ends past the filter, so any later items
                // are dropped too.
                if (filterEnd.Valid && end > filterEnd)
                    break;
                res.Add(ste);
            }
        }
        return res;
    }

    /// <summary>
    /// Builds a position from a DirectiveLine, using c.c when useEnd is set and c.b otherwise; a
    /// null a maps to (0,0).
    /// </summary>
    static SourceCoordinates GetPosition(ParseTree.DirectiveLine token, bool useEnd = false)
    {
        if (token.a == null)
            return new SourceCoordinates(0, 0);
        return new SourceCoordinates(token.a.c, useEnd ? token.c.c : token.c.b);
    }

    /// <summary>
    /// Scans tokens from the caret looking for the first '{' that no '}' seen before it cancels. It
    /// then inspects the tokens that follow to tell a switch body or a namespace body from a plain
    /// block.
    /// </summary>
    public static ScopeInfo FindScope(DirectiveUtilities.LineTokenizer tokenizer, int lineOfCaret, int charOffset)
    {
        DirectiveUtilities.TokenPosition st = new DirectiveUtilities.TokenPosition();
        // Counts '}' tokens still waiting for a matching '{'.
        int braces = 0;
        using (IEnumerator<DirectiveUtilities.TokenPosition> tokens = tokenizer.EnumerateTokens(false, charOffset, lineOfCaret, true).GetEnumerator())
        {
            for (; ; )
            {
                if (!tokens.MoveNext())
                {
                    // The tokens ran out before an unmatched brace was found, so the scope kind is
                    // Default with empty base indentation.
                    ScopeInfo ts;
                    ts.m_Extra = ScopeKind.Default;
                    // st still holds a default TokenPosition when the enumeration produced no
                    // tokens at all.
                    ts.m_FirstJoinExtendPoint = new SourceCoordinates(st.Line, st.Token.b);
                    ts.m_IndentationForFirstLine = "";
                    ts.m_Reason = false;
                    return ts;
                }
                if (tokens.Current.Token.d == Tokenizer.TokenKind.Punctuation)
                {
                    var text = tokenizer.GetTokenText(tokens.Current);
                    if (text == "}")
                        braces++;
                    else if (text == "{")
                    {
                        // The test uses the value before the decrement, so a '{' stops the scan
                        // only when no '}' is pending; otherwise it cancels one.
                        if (braces-- == 0)
                            break;
                    }
                }
                st = tokens.Current;
            }

            var ind = IndentationHelper.LeadingWhitespace(tokenizer.GetLine(tokens.Current.Line));
            var tres = new ScopeInfo();
            tres.m_Extra = ScopeKind.Block;
            tres.m_FirstJoinExtendPoint = new SourceCoordinates(tokens.Current.Line, tokens.Current.Token.b);
            tres.m_IndentationForFirstLine = ind;
            tres.m_Reason = tokens.Current.Token.b != ind.Length;
            if (!tokens.MoveNext())
                return tres;
            // A ')' right after the brace means a parenthesised header; the loop skips to its
            // matching '(' with the same counting used for braces.
            if (tokenizer.GetTokenText(tokens.Current) == ")")
            {
                int parens = 0;
                for (; ; )
                {
                    if (!tokens.MoveNext())
                        return tres;
                    if (tokens.Current.Token.d == Tokenizer.TokenKind.Punctuation)
                    {
                        var text = tokenizer.GetTokenText(tokens.Current);
                        if (text == ")")
                            parens++;
                        else if (text == "(")
                        {
                            if (parens-- == 0)
                                break;
                        }
                    }
                }
                if (!tokens.MoveNext())
                    return tres;
                // Only the token just before that '(' decides the kind: "switch" gives Case, and
                // anything else keeps Block.
                if (tokenizer.GetTokenText(tokens.Current) == "switch")
                    tres.m_Extra = ScopeKind.Case;
                return tres;
            }
            // Otherwise identifiers and "::" are skipped, so "namespace a::b {" still reaches the
            // keyword; any other token ends the check, and Block is kept.
            for (; ; )
            {
                if (!tokens.MoveNext())
                    return tres;
                if (tokens.Current.Token.d == Tokenizer.TokenKind.Identifier)
                    continue;
                if (tokens.Current.Token.d != Tokenizer.TokenKind.Keyword && tokens.Current.Token.d != Tokenizer.TokenKind.Operator)
                    return tres;
                var t = tokenizer.GetTokenText(tokens.Current);
                if (tokens.Current.Token.d == Tokenizer.TokenKind.Operator && t != "::")
                    return tres;
                if (t == "namespace")
                {
                    tres.m_Extra = ScopeKind.Namespace;
                    return tres;
                }
            }
        }
    }

    /// <summary>
    /// Chooses how many base indent steps the scope adds, then lets the item record its indent
    /// requests in the shared engine.
    /// </summary>
    public void ApplyIndentation(IndentedItem a)
    {
        int k;
        switch (this.m_CalcIndentationResults.m_Extra)
        {
            case ScopeKind.Case:
                // Each case setting adds one step, so with both IndentCaseContents and
                // IndentCaseLabels on k is 2.
                k = (m_FmtSettings.Indentation.IndentCaseContents ?1 : 0) + (m_FmtSettings.Indentation.IndentCaseLabels?1:0);
                break;
            case ScopeKind.Block:
                // When braces are themselves indented no extra step is added for block contents,
                // and namespaces follow the same rule.
                k = m_FmtSettings.Indentation.IndentBlockContents && !m_FmtSettings.Indentation.IndentBraces ? 1 : 0;
                break;
            case ScopeKind.Namespace:
                k = m_FmtSettings.Indentation.IndentNamespaceContents && !m_FmtSettings.Indentation.IndentBraces ? 1 : 0;
                break;
            default:
                k = 0;
                break;
        }
        a.h_2(m_FmtSettings, k, m_DynamicIndentationManager);
    }

    /// <summary>
    /// Runs the engine over its line range, using the brace line's indentation as the base for
    /// counted indents.
    /// </summary>
    public List<KeyValuePair<TextSpan, string>> ComputeEdits(Microsoft.VisualStudio.Package.Source a, int c, bool b)
    {
	return m_DynamicIndentationManager.ComputeEdits(a, m_CalcIndentationResults.m_IndentationForFirstLine, c, b, m_FmtSettings.Indentation.UseNewIndentationEngine);
    }

    internal void SetLineIndent(int a)
    {
        // Int32.MinValue marks the line so that the engine produces an empty leading indent for
        // it.
        m_DynamicIndentationManager.SetIndentAt(a, int.MinValue);
    }

    /// <summary>
    /// What ComputeEdits does at a pending position: Align replaces the whitespace gap with given
    /// text, Outdent joins the line to the previous one, and Reindent breaks the line and indents
    /// it by a step count.
    /// </summary>
    private enum IndentAction
    {
        Align = 0,
        Outdent = 1,
        Reindent = 2
    }
    /// <summary>
    /// Gathers per-line step counts, per-token pending indents and alignment ranges, then turns
    /// them into text edits in ComputeEdits.
    /// </summary>
    private class IndentEngine : IndentEngineBase
    {
        int m_FirstLine, m_LastLine;
        FormattingOptions m_StatMgr;
        bool m_UseDynamicIndentation;
        /// <summary>
        /// Step counts for lines from m_FirstLine on, indexed by line minus m_FirstLine; -1 means
        /// not set, Int32.MinValue means strip the indent, and 0 or more means base indent plus
        /// that many steps.
        /// </summary>
        List<int> m_LineIndents = new List<int>();
        /// <summary>
        /// Ranges for parenthesis-based alignment; they are sorted by start in ComputeEdits and
        /// read by IndentTracker.
        /// </summary>
        private List<IndentRange> m_Ranges = new List<IndentRange>();
        /// <summary>
        /// Requests anchored at token positions; ComputeEdits sorts them by position and consumes
        /// them line by line.
        /// </summary>
        private List<PendingIndent> m_PendingIndents = new List<PendingIndent>();

        public IndentEngine(int a, int d, FormattingOptions c, bool b)
        {
            this.m_FirstLine = a;
            this.m_LastLine = d;
            this.m_StatMgr = c;
            this.m_UseDynamicIndentation = b;
        }

        /// <summary>
        /// Requests text b before the token. No request is made when f is false and g already
        /// equals b; when f is set the request is an Outdent, otherwise an Align.
        /// </summary>
        public void AddLineIndent(ParseTree.DirectiveLine a, string b)
        {
            if (a.a == null)
                return;
            if (!a.f && a.g == b)
                return;
            if (a.f)
                this.m_PendingIndents.Add(new PendingIndent() { action = IndentAction.Outdent, position = GetPosition(a), isAligned = true, text = b });
            else
                this.m_PendingIndents.Add(new PendingIndent() { action = IndentAction.Align, position = GetPosition(a), isAligned = true, text = b });
        }

        /// <summary>
        /// Requests text b in the gap after the token, anchored at its c.c offset, so the
        /// whitespace is searched forwards.
        /// </summary>
        public void AddNextLineIndent(ParseTree.DirectiveLine a, string b)
        {
            if (a.a == null)
                return;
            this.m_PendingIndents.Add(new PendingIndent() { action = IndentAction.Align, position = GetPosition(a, true), isAligned = false, text = b });
        }

        /// <summary>
        /// When f is set the step count applies to the whole line through SetIndentFromSpan;
        /// otherwise a Reindent is queued at the token.
        /// </summary>
        public void AddOffsetIndent(ParseTree.DirectiveLine a, int b /*nSpaces*/)
        {
            if (a.a == null)
                return;
            if (a.f)
            {
                SetIndentFromSpan(a, b);
                return;
            }
            this.m_PendingIndents.Add(new PendingIndent() { action = IndentAction.Reindent, position = GetPosition(a), isAligned = true, amount = b });
        }

        /// <summary>
        /// Lines before m_FirstLine are ignored and missing slots are padded with -1. For example,
        /// with m_FirstLine 10, SetIndentAt(13, 2) turns an empty list into [-1,-1,-1,2].
        /// </summary>
        public void SetIndentAt(int a, int b /*nSpaces*/)
        {
            int c = a - m_FirstLine;
            if (c < 0)
                return;
            while (this.m_LineIndents.Count <= c)
                this.m_LineIndents.Add(-1);
            // Every negative count becomes Int32.MinValue, so -1 can only come from padding and
            // keeps meaning "not set".
            if (b < 0)
                b = Int32.MinValue;
            this.m_LineIndents[c] = b;
        }

        public void SetIndentFromSpan(ParseTree.DirectiveLine a, int b /*nSpaces*/)
        {
            if (a.a == null)
                return;
            if (!a.f)
                return;
            SetIndentAt(a.a.c, b);
        }

        /// <summary>
        /// Walks each line record and applies the pending indents on that line, left to right, as
        /// span replacements. It may also replace the line's leading whitespace, and it returns all
        /// edits sorted descending by CompareSpansDescending.
        /// </summary>
        public List<KeyValuePair<TextSpan, string>> ComputeEdits(Microsoft.VisualStudio.Package.Source buffer, string baseIndent, int tabSize, bool useSpaces, bool useNewEngine)
        {
            List<KeyValuePair<TextSpan, string>> res = new List<KeyValuePair<TextSpan, string>>();
            m_PendingIndents.Sort(PendingIndent.CompareByPosition);
            m_Ranges.Sort(IndentRange.CompareByStart);
            // The tracker exists only when dynamic indentation is on; every tracker call below is
            // skipped otherwise.
            IndentTracker tracker = m_UseDynamicIndentation ? new IndentTracker(m_Ranges, tabSize, useSpaces) : null;

            int curBasePtr = 0;

            IEnumerable<LineIndent> en;
            // Both sources yield the same per-line values; CollectLineIndents builds them in a
            // list before the loop starts.
            if (useNewEngine)
                en = CollectLineIndents(buffer, baseIndent, tabSize, useSpaces);
            else
                en = EnumerateLineIndents(buffer, baseIndent, tabSize, useSpaces);

            foreach (LineIndent d1 in en)
            {
                int last = 0;

                bool inh = false;
                string lp = d1.indentedText;
                if (tracker != null)
                    tracker.BeginLine(d1.line, d1.normalizedText.Length, d1.indentOffset, ref lp);
                // The cursor only moves while the next pending item is on the current line, so
                // this relies on both the items and the lines being in ascending order.
                for (; curBasePtr < m_PendingIndents.Count && m_PendingIndents[curBasePtr].position.Line == d1.line; curBasePtr++)
                {
                    PendingIndent item = m_PendingIndents[curBasePtr];
                    int s, e2;
                    // [e2, s) becomes the whitespace gap. An aligned item takes the run of spaces
                    // and tabs ending at its offset, and any other item takes the run starting at
                    // its offset.
                    if (item.isAligned)
                    {
                        s = item.position.CharOffset;
                        for (e2 = s; e2 > 0; e2--)
                            if (d1.sourceText[e2 - 1] != ' ' && d1.sourceText[e2 - 1] != '\t')
                                break;
                    }
                    else
                    {
                        e2 = item.position.CharOffset;
                        for (s = e2; s < d1.sourceText.Length; s++)
                            if (d1.sourceText[s] != ' ' && d1.sourceText[s] != '\t')
                                break;
                    }
                    // A gap starting before the end of one already handled on this line is
                    // skipped, so edits on one line never overlap.
                    if (e2 < last)
                        continue;
                    last = s;
                    string prev = d1.sourceText.Substring(e2, s - e2);
                    switch (item.action)
                    {
                        case IndentAction.Align:
                            // A gap inside the leading whitespace is left to the whole-line edit
                            // below, and an empty gap at the end of the line is not filled. For
                            // example, in "int  x;" with x at 5, the gap [3,5) "  " becomes " ".
                            if (prev != item.text && (e2 >= d1.normalizedText.Length && (e2 < d1.sourceText.Length || prev != "")))
                            {
                                res.Add(new KeyValuePair<TextSpan, string>(new TextSpan() { iStartLine = d1.line, iEndLine = d1.line, iStartIndex = e2, iEndIndex = s }, (item.text == null ? "" : item.text)));
                                if (tracker != null)
                                    tracker.AdjustIndent(e2, s - e2, (item.text == null ? 0 : item.text.Length));
                            }
                            break;
                        case IndentAction.Outdent:
                            if (d1.line > 0)
                            {
                                // e2 == 0 means only whitespace precedes the token, so the line
                                // break can be removed.
                                if (e2 == 0)
                                {
                                    var pl = buffer.GetLine(d1.line - 1);
                                    int st = pl.Length;
                                    for (; st > 0; st--)
                                        if (pl[st - 1] != '\t' && pl[st - 1] != ' ')
                                            break;
                                    // The edit spans from the end of the previous line's text to
                                    // the token. For example, "foo  " and "    {" give a span from
                                    // (line-1, 3) to (line, 4), which becomes "foo {" when text is
                                    // " ".
                                    res.Add(new KeyValuePair<TextSpan, string>(new TextSpan() { iStartLine = d1.line - 1, iEndLine = d1.line, iStartIndex = st, iEndIndex = s }, (item.text == null ? "" : item.text)));
                                    if (tracker != null)
                                        tracker.RestoreIndent(st, s, (item.text == null ? 0 : item.text.Length));
                                    // The joined line keeps no leading indent of its own, so the
                                    // whole-line edit is suppressed.
                                    inh = true;
                                }
                            }
                            break;
                        case IndentAction.Reindent:
                            // The replacement is a newline plus baseIndent with amount steps
                            // added, which splits the line at the gap.
                            string curLine = baseIndent;
                            for (int i = 0; i < item.amount; i++)
                                IndentationHelper.ApplyIndent(ref curLine, tabSize, useSpaces);
                            if (tracker != null)
                                tracker.ReplaceIndent(e2, s - e2, item.amount, ref curLine);
                            res.Add(new KeyValuePair<TextSpan, string>(new TextSpan() { iStartLine = d1.line, iEndLine = d1.line, iStartIndex = e2, iEndIndex = s }, buffer.GetNewLine(d1.line) + curLine));
                            break;
                    }
                }
                if (tracker != null)
                    tracker.EndLine(d1.line);
                // The leading whitespace is replaced only when the wanted indent differs and the
                // line has more than whitespace.
                if (!inh && lp != d1.normalizedText && d1.normalizedText != d1.sourceText)
                    res.Add(new KeyValuePair<TextSpan, string>(new TextSpan() { iStartLine = d1.line, iEndLine = d1.line, iStartIndex = 0, iEndIndex = d1.normalizedText.Length }, lp));
            }
            res.Sort(CompareSpansDescending);
            return res;
        }

        /// <summary>
        /// Lazily computes each line's current leading whitespace and wanted indent over
        /// [m_FirstLine, m_LastLine]. Lines without a set count keep their indent relative to the
        /// previous non-blank line's old and new indents.
        /// </summary>
        private IEnumerable<LineIndent> EnumerateLineIndents(Microsoft.VisualStudio.Package.Source buffer, string baseIndent, int tabSize, bool useSpaces)
        {
            string remInd = null, n = null, base1 = null, o = null;
            int jg = this.m_LastLine - this.m_FirstLine + 1;
            for (int i = 0; i < jg; i++)
            {
                string t = buffer.GetLine(i + this.m_FirstLine), t1 = IndentationHelper.LeadingWhitespace(t);
                bool minus1 = false;
                int cwi = i < m_LineIndents.Count ? m_LineIndents[i] : -1;
                // A blank line whose whitespace differs from the previous non-blank line's is
                // passed through unchanged and does not become the reference line; an empty line
                // after an unindented line is handled like code.
                if (t.Trim(new char[] { ' ', '\t' }) == "" && t1 != n)
                {
                    yield return new LineIndent() { line = this.m_FirstLine + i, indentedText = t1, normalizedText = t1, sourceText = t, indentOffset = cwi };
                }
                else
                {
                    n = t1;
                    // An explicit count places the line at baseIndent plus that many steps,
                    // independent of neighbours.
                    if (cwi >= 0)
                    {
                        o = baseIndent;
                        int count = m_LineIndents[i];
                        if (count > 0)
                        {
                            for (int k = 0; k < count; k++)
                                IndentationHelper.ApplyIndent(ref o, tabSize, useSpaces);
                        }
                    }
                    else
                    {
                        // ConvertIndent maps this line's old indent through the change made to the
                        // previous line; the first non-blank line has no reference and keeps its
                        // indent.
                        if (base1 != null && remInd != null)
                            o = IndentationHelper.ConvertIndent(base1, n, remInd, tabSize, useSpaces);
                        else
                            o = n;
                        // A stripped line still records the converted indent in o, so the lines
                        // after it are converted relative to o rather than to an empty indent.
                        if (cwi == Int32.MinValue)
                            minus1 = true;
                    }
                    if (minus1)
                        yield return new LineIndent() { line = this.m_FirstLine + i, indentedText = "", normalizedText = n, sourceText = t, indentOffset = cwi };
                    else
                        yield return new LineIndent() { line = this.m_FirstLine + i, indentedText = o, normalizedText = n, sourceText = t, indentOffset = cwi };
                }
                base1 = n;
                remInd = o;
            }
        }

        /// <summary>
        /// Builds the same records as EnumerateLineIndents, but eagerly into a list; blank lines
        /// use continue, so the reference values are left unchanged.
        /// </summary>
        private IEnumerable<LineIndent> CollectLineIndents(Microsoft.VisualStudio.Package.Source buffer, string baseIndent, int tabSize, bool useSpaces)
        {
            string remInd = null, n = null, base1 = null;
            int jg = this.m_LastLine - this.m_FirstLine + 1;
            List<LineIndent> res = new List<LineIndent>();
            for (int i = 0; i < jg; i++)
            {
                string t = buffer.GetLine(i + this.m_FirstLine), t1 = IndentationHelper.LeadingWhitespace(t);
                bool minus1 = false;
                int cwi = i < m_LineIndents.Count ? m_LineIndents[i] : -1;
                if (t.Trim(new char[] { ' ', '\t' }) == "" && t1 != n)
                {
                    res.Add(new LineIndent() { line = this.m_FirstLine + i, indentedText = t1, normalizedText = t1, sourceText = t, indentOffset = cwi });
                    continue;
                }
                n = t1;

                string o;
                if (cwi >= 0)
                {
                    o = baseIndent;
                    int count = m_LineIndents[i];
                    if (count > 0)
                    {
                        for (int k = 0; k < count; k++)
                            IndentationHelper.ApplyIndent(ref o, tabSize, useSpaces);
                    }
                }
                else
                {
                    if (base1 != null && remInd != null)
                        o = IndentationHelper.ConvertIndent(base1, t1, remInd, tabSize, useSpaces);
                    else
                        o = t1;

                    if (cwi == Int32.MinValue)
                        minus1 = true;
                }
                if (minus1)
                    res.Add(new LineIndent() { line = this.m_FirstLine + i, indentedText = "", normalizedText = t1, sourceText = t, indentOffset = cwi });
                else
                    res.Add(new LineIndent() { line = this.m_FirstLine + i, indentedText = o, normalizedText = t1, sourceText = t, indentOffset = cwi });
                base1 = t1;
                remInd = o;
            }

            return res;
        }

        private void AddIndentChange(List<KeyValuePair<TextSpan, string>> b, int an, string i, string h, string a /*baseInd*/)
        {
            if (h == i)
                return;
            if (i == a)
                return;
            b.Add(new KeyValuePair<TextSpan, string>(new TextSpan() { iStartLine = an, iEndLine = an, iStartIndex = 0, iEndIndex = i.Length }, h));
        }
        public FormattingOptions Options
        {
            get
            {
                return this.m_StatMgr;
            }
        }

        /// <summary>
        /// The range is ignored unless h() holds for both of its ends.
        /// </summary>
        public void AddIndentRange(ParseTree.DirectiveLine b, ParseTree.DirectiveLine c, bool af)
        {
            if (!b.h() || !c.h())
                return;
            m_Ranges.Add(new IndentRange(b, c, af));
        }

        /// <summary>
        /// One queued request; text is used by Align and Outdent, and amount by Reindent.
        /// </summary>
        private struct PendingIndent
        {
            public IndentAction action;
            public SourceCoordinates position;
            public bool isAligned;
            public string text;
            public int amount;
            /// <summary>
            /// Orders requests by position only. List.Sort is not stable, so two requests at the
            /// same position may come out in either order.
            /// </summary>
            public static int CompareByPosition(PendingIndent a, PendingIndent b)
            {
                if (a.position == b.position) return 0;
                else if (a.position < b.position) return -1;
                else return 1;
            }
        }

        /// <summary>
        /// Follows the old-to-new column mapping while ComputeEdits moves through lines and edits.
        /// It keeps a stack of open ranges so that lines inside a block range can be aligned to the
        /// range's opening column.
        /// </summary>
        private class IndentTracker
        {
            List<IndentRange> m_XForExtend;
            int m_NextXForExtend = 0;
	    readonly bool m_IsSpace;
            readonly int m_OldTabSize;
            /// <summary>
            /// Shift, in columns, from old positions on the current line to new positions relative
            /// to its new indent.
            /// </summary>
            int m_LineDiff;
            /// <summary>
            /// Length of the current line's old leading whitespace.
            /// </summary>
            int m_OldLineEffectiveStart;
            int m_PreviousOldLineEffectiveStart;
            string m_CurrentNewLine, m_PreviousNewLine;
            /// <summary>
            /// Ranges that contain the current position, with the innermost on top.
            /// </summary>
            Stack<IndentRange> m_Stack = new Stack<IndentRange>();
            int m_CurrentActualLine = -1;
            int m_IndentLevel = -1, m_PreviousIndentLevel = -1;

            public IndentTracker(List<IndentRange> lx, int a, bool b)
            {
                m_XForExtend = lx;
                m_NextXForExtend = 0;
                m_OldTabSize = a;
                m_IsSpace = b;
            }
            /// <summary>
            /// Pops ranges that end before a, then pushes each not-yet-visited range that starts at
            /// or before a and has not already ended. Each pushed range captures the current line
            /// state.
            /// </summary>
            private void Advance(SourceCoordinates a, bool inParameter)
            {
                for (; m_Stack.Count > 0; )
                    if (a > m_Stack.Peek().end)
                        m_Stack.Pop();
                    else
                        break;
                for (; m_NextXForExtend < m_XForExtend.Count; )
                {
                    IndentRange unit = m_XForExtend[m_NextXForExtend];
                    if (unit.start > a)
                        break;
                    if (!(unit.end < a))
                    {
                        unit.Initialize(m_OldLineEffectiveStart, m_CurrentNewLine, m_LineDiff, m_IndentLevel);
                        m_Stack.Push(unit);
                    }
                    m_NextXForExtend++;
                }
            }
            /// <summary>
            /// Computes the line's indent from the ranges still open at the end of the previous
            /// line, then records the line's state and opens ranges that start at its column 0.
            /// </summary>
            public void BeginLine(int a /* lineOfCaret */, int b/* charOffset */, int n/* indentLevel */, ref string l /* newLine */)
            {
                CalculateIndentBasedOnPrevContext(n, ref l);
                m_CurrentActualLine = a;
                m_PreviousNewLine = m_CurrentNewLine;
                m_CurrentNewLine = l;
                m_LineDiff = 0;
                m_PreviousOldLineEffectiveStart = m_OldLineEffectiveStart;
                m_OldLineEffectiveStart = b;
                m_PreviousIndentLevel = m_IndentLevel;
                m_IndentLevel = n;
                Advance(new SourceCoordinates(a, 0), false /* not in a parameter */);
	    }
	    /// <summary>
	    /// When the innermost open range is a block, l becomes its aligned text; one extra step is
	    /// added for each level that n exceeds the level recorded when the range opened.
	    /// </summary>
	    void CalculateIndentBasedOnPrevContext(int n, ref string l)
	    {
		if (m_Stack.Count > 0 && m_Stack.Peek().isBlock)
		{
		    string h = m_Stack.Peek().IndentText;
		    if (h != null)
		    {
			int myLineStart = m_Stack.Peek().IndentWidth;
			if (myLineStart != -1 && n > myLineStart)
			{
			    int dif = n - myLineStart;
			    for (; dif-- > 0; )
				IndentationHelper.ApplyIndent(ref h, m_OldTabSize, m_IsSpace);
			}
			l = h;
		    }
		}
	    }
            /// <summary>
            /// Passing Int32.MaxValue closes every range ending on this line and opens those
            /// starting on it, so only ranges that continue past the line stay on the stack.
            /// </summary>
            public void EndLine(int a /* lineOfCaret */)
            {
                if (m_CurrentActualLine != a)
                    throw new Exception("Dynamic indentation manager error: line mismatch");
                Advance(new SourceCoordinates(a, Int32.MaxValue), true);
            }
            /// <summary>
            /// Ranges are opened up to the end of the gap before the shift is applied, so they
            /// capture the shift from earlier edits only. For example, a 2-column gap replaced by 1
            /// makes the shift -1.
            /// </summary>
            public void AdjustIndent(int c, int b/* charOffset */, int d)
            {
                Advance(new SourceCoordinates(m_CurrentActualLine, c + b), true /* currently in a parameter */);
		if (b == d)
		    return;
                m_LineDiff += d - b;
            }
	    /// <summary>
	    /// After a line break at the gap end, later columns count from the new line's content. A
	    /// break at column 20 with old leading length 4 gives a shift of -16, so a range at column
	    /// 25 maps to 25-4-16 = 5 spaces.
	    /// </summary>
	    public void ReplaceIndent(int n/* newX*/, int o/* lengthChange */, int d /* indentLevel */,  ref string l /* newLine */)
            {
		    Advance(new SourceCoordinates(m_CurrentActualLine, n + o), true /* currently in a parameter */);
		    CalculateIndentBasedOnPrevContext(d, ref l);
		    m_LineDiff = -(n + o - m_OldLineEffectiveStart);
		    m_PreviousNewLine = m_CurrentNewLine;
		    m_CurrentNewLine = l;
		    m_PreviousIndentLevel = m_IndentLevel;
		    m_IndentLevel = d;
            }

	    /// <summary>
	    /// After an Outdent, the rest of this line continues the previous line, so that line's
	    /// indent and level are restored and the shift points into it. For example, st 7, text
	    /// length 1, s 4 and both old starts 4 give 7+1-4-0 = 4.
	    /// </summary>
	    internal void RestoreIndent(int lnstart,  int lnend,  int oldLen)
	    {
		if (m_PreviousNewLine == null)
		    m_CurrentNewLine = "";
		else
		    m_CurrentNewLine = m_PreviousNewLine;
		m_IndentLevel = m_PreviousIndentLevel;
		int curLen = lnend - m_OldLineEffectiveStart;
		m_LineDiff = lnstart + oldLen - m_PreviousOldLineEffectiveStart - curLen;
	    }
	}

        /// <summary>
        /// Span between two DirectiveLines used for alignment; isBlock decides whether lines inside
        /// it are aligned to it.
        /// </summary>
        private class IndentRange
        {
            public readonly SourceCoordinates start;
            public readonly SourceCoordinates end;
            public ParseTree.DirectiveLine startSpan, endSpan;
            public readonly bool isBlock;
	    string baseIndent;
	    int lineDiff;
	    int basePosition;
	    int indentLevel;
            public IndentRange(ParseTree.DirectiveLine a, ParseTree.DirectiveLine b, bool h_)
            {
                // The start column is taken from c.c of the first line and the end column from c.b
                // of the second.
                this.start = new SourceCoordinates(a.a.c, a.c.c);
                this.end = new SourceCoordinates(b.a.c, b.c.b);
                this.startSpan = a;
                this.endSpan = b;
                this.isBlock = h_;
            }
            public static int CompareByStart(IndentRange aa, IndentRange a)
            {
                if (aa.start == a.start)
                    return 0;
                else if (aa.start < a.start)
                    return -1;
                else
                    return 1;
            }

            public int IndentWidth
            {
                get
                {
                    return indentLevel;
                }
            }

		/// <summary>
		/// Called when the tracker pushes the range; it stores the new indent and the old-to-new
		/// mapping of the line where the range opened.
		/// </summary>
		internal void Initialize(int n /*newExclusionStart*/, string w /*newLine*/, int b /*countChange*/, int s /*indentLevel*/)
		{
		    baseIndent = w;
		    basePosition = n;
		    lineDiff = b;
		    indentLevel = s;
		}

		/// <summary>
		/// Column of start relative to the old leading whitespace, plus the shift, appended as
		/// spaces to the new indent. For example, start 12, base position 4, shift 0 and indent
		/// "\t" give "\t" plus 8 spaces; zero or less gives the indent alone.
		/// </summary>
		public string IndentText
            {
                get
                {
                    int f = start.CharOffset - basePosition + lineDiff;
                    if (f <= 0) return baseIndent;
			return baseIndent + new string(' ', f);
                }
            }
        }
        /// <summary>
        /// Per-line record: sourceText is the full line, normalizedText its current leading
        /// whitespace, indentedText the wanted one, and indentOffset the m_LineIndents value for
        /// the line.
        /// </summary>
        private struct LineIndent
        {
	    public int line;

	    public string sourceText;

	    public string indentedText;

	    public string normalizedText;

	    public int indentOffset;
        }
    }
}
