/*
 * Presents a completion list that puts a small array of fixed leading entries (b1) ahead of the
 * declarations held in k. Every index-based member first checks whether i falls inside b1, and
 * otherwise subtracts b1.Length before reading k.d. The constructor fills the leading entries from
 * the list kind and the source names. A static constructor reads the TokenInfoAttribute values off
 * the b enum once into g, which GetImageIndex and GetKindInfo use for image rows and names.
 * Committing writes the chosen text through the host. It may then expand a snippet from n, rewrite
 * the word as a call, or type a bracket after the name with p.p4 set while it does so.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;
using ZalmeZa;
using CppLanguageService;

internal partial class SuggestionList : CompletionListBase
{
    /// <summary>
    /// Any kind outside the table returns null so callers fall back to defaults; for example, a
    /// kind cast from 11 or -1 yields null.
    /// </summary>
    static TokenInfoAttribute GetTokenInfo(SuggestionList.b kind)
    {
        int i = (int)kind;
        if (i < 0 || i >= g.Length)
            return null;

        return g[i];
    }

    /// <summary>
    /// Builds an 11-slot table indexed by each public static field's enum value. Only the first
    /// TokenInfoAttribute on a field is used, fields without one leave a null slot, and values of
    /// 11 or more are skipped.
    /// </summary>
    static TokenInfoAttribute[] ReadDescriptions()
    {
        TokenInfoAttribute[] rv = new TokenInfoAttribute[11];
        foreach (var field in typeof(SuggestionList.b).GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public))
        {
            var value = (SuggestionList.b)field.GetValue(null);
            object[] attributes = field.GetCustomAttributes(typeof(TokenInfoAttribute), false);
            if (attributes != null && attributes.Length >= 1 && attributes[0] is TokenInfoAttribute)
            {
                int v = (int)value;
                if (v < rv.Length)
                    rv[v] = attributes[0] as TokenInfoAttribute;
            }
        }

        return rv;
    }

    /// <summary>
    /// The kind code is the icon type's integer value, which BuildAttributeMask uses as a bit
    /// position.
    /// </summary>
    protected override int GetKindCode(int i)
    {
        return (int)GetDeclarationIconType(i);
    }

    /// <summary>
    /// Takes a full list index, leading entries included. Every leading entry maps to b.h. For a
    /// declaration, its c code selects the kind, with some codes sharing a kind, and any unlisted
    /// code falls back to b.j, the same as code 9.
    /// </summary>
    private SuggestionList.b GetDeclarationIconType(int i)
    {
        if (i < b1.Length)
            return SuggestionList.b.h;

        switch (k.d[i - b1.Length].c)
        {
            case (ic2)6:
                return SuggestionList.b.c;
            case (ic2)4:
                return SuggestionList.b.k;
            case (ic2)8:
            case (ic2)21:
                return SuggestionList.b.f;
            case (ic2)501:
                return SuggestionList.b.l;
            case (ic2)121:
                return SuggestionList.b.i;
            case (ic2)9:
                return SuggestionList.b.j;
            case (ic2)20:
                return SuggestionList.b.a;
            case (ic2)5:
                return SuggestionList.b.m;
            case (ic2)7:
                return SuggestionList.b.g;
            case (ic2)30:
            case (ic2)31:
                return SuggestionList.b.d;
            default:
                return SuggestionList.b.j;
        }
    }

    internal ca1 Host
    {
        get { return p; }
    }

    /// <summary>
    /// Leading entries start empty and are set only for the four kinds below, each of which needs a
    /// non-empty name from sd.a.
    /// </summary>
    public SuggestionList(ca1 l, er2 sd, int startLine, int startColumn, SuggestionList.ak kind, DateTime lastRefreshTime, Dictionary<string, VsExpansion> sn, s93 snippetSource, bool plainCommit) : base(l, startLine, startColumn)
    {
        k = sd;
        c = kind;
        b1 = new string[0];
        n = sn;
        c1 = snippetSource;
        r = plainCommit;
        v = lastRefreshTime;

        if (k.m != null && l.b4.VSVersion < 10)
            t();

        nt1 sourceForCOMResolution = sd.a;
        // e1 is computed once here. It later decides which flag bit IsAccessible tests and whether
        // underscore filtering can apply.
        e1 = sourceForCOMResolution.e();

        switch (kind)
        {
            // A name "foo" gives the leading entry "foo(". GetDisplayText hides the trailing
            // bracket, and CommitSuggestion strips it and types it as a bracket.
            case SuggestionList.ak.a:
                if (!string.IsNullOrEmpty(sd.a.a))
                    b1 = new string[] { sd.a.a + "(" };
                break;

            // sd.a.a wins, giving for example "new Foo("; only when it is empty does sd.a.c give
            // "Foo(".
            case SuggestionList.ak.d:
                if (!string.IsNullOrEmpty(sd.a.a))
                    b1 = new string[] { "new " + sd.a.a + "(" };
                else if (!string.IsNullOrEmpty(sd.a.c))
                    b1 = new string[] { sd.a.c + "(" };
                break;

            case SuggestionList.ak.c:
                b1 = new string[] { "defined" };
                break;

            case SuggestionList.ak.f:
                if (!string.IsNullOrEmpty(sd.a.c))
                    b1 = new string[] { sd.a.c };
                break;
        }
    }

    /// <summary>
    /// For example, one leading entry and 20 declarations give 21 rows.
    /// </summary>
    public override int ItemCount
    {
        get { return k.g() + b1.Length; }
    }

    /// <summary>
    /// Leading entries, and all rows when declaration tips are off, get no description. A snippet
    /// shortcut returns the snippet text. Otherwise p.w4 builds the text and stores the declaration
    /// location in handler.b, which supplies the location string and the click target.
    /// </summary>
    public override string GetDescription(int i, bool extended, out string label, out string location, out EventHandler onClick)
    {
        // The handler keeps this list so its click callback can reach the host, using the location
        // that w4 later writes into handler.b.
        LocationHandler handler = new LocationHandler();
        handler.c = this;

        if (!p.b4.Settings.CodeCompletion.EnableDeclarationTips || i < b1.Length)
        {
            label = null;
            location = null;
            onClick = null;
            return null;
        }

        // Convert to an index into k, which ignores leading entries.
        i -= b1.Length;
        string name = k.c(i);
        VsExpansion expansion;
        if (n != null && n.TryGetValue(name, out expansion))
        {
            label = null;
            location = null;
            onClick = null;
            return p.b4.BuildSnippetDescription(expansion);
        }

        string result;
        using (p.u2.a("Building declaration description for {0}", new object[] { name }))
        {
            string description = p.w4(br, bn, c == SuggestionList.ak.d, k, i, extended, out handler.b);
            // Logs only when p.u2.m is set; the line count splits on '\n', so "a\nb" counts as 2
            // lines.
            if (p.u2.m)
            {
                if (string.IsNullOrEmpty(description))
                    p.u2.b("Description for {0}: empty", new object[] { name });
                else
                    p.u2.b("Description for {0}: {1} characters, {2} lines", new object[] { name, description.Length, description.Split('\n').Length });
            }

            // The structured-comment text replaces the description only when cv2.j returns
            // non-null.
            if (p.b4.Settings.CodeCompletion.ParseStructuredCommentsInTooltips)
                description = cv2.j(handler.b) ?? description;

            label = "Declared: ";
            location = cv2.d(handler.b);
            onClick = handler.OpenLocation;
            result = description;
        }
        return result;
    }

    /// <summary>
    /// Returns image type times 6 plus the overlay; for example, an image type of value 3 with an
    /// overlay of value 2 gives 20. Leading entries show the bulb image, and items with flag
    /// 0x40000000 show the snippet image.
    /// </summary>
    public override int GetImageIndex(int i)
    {
        if (i < b1.Length)
            return p.b4.MapCustomImageIndex(CppLanguageServiceObject.CustomImageIndex.Bulb);
        else
            i -= b1.Length;

        if (((int)k.d[i].e & 0x40000000) == 0x40000000)
            return p.b4.MapCustomImageIndex(CppLanguageServiceObject.CustomImageIndex.Snippet);

        ii1 overlay;

        // An overlay value of 1 or 2 picks its own overlay, and any other value uses ii1.b.
        switch (k.d[i].d)
        {
            case (g5)2:
                overlay = ii1.g;
                break;
            case (g5)1:
                overlay = ii1.c;
                break;
            default:
                overlay = ii1.b;
                break;
        }

        // Add b1.Length back because GetDeclarationIconType expects a full list index.
        SuggestionList.b iconType = GetDeclarationIconType(i + b1.Length);
        // sl.k is used when the table has no attribute for this kind.
        sl imageType = sl.k;
        var descr = GetTokenInfo(iconType);
        if (descr != null)
            imageType = descr.a;

        return (int)imageType * 6 + (int)overlay;
    }

    /// <summary>
    /// attr uses the same ×6 row scale as GetImageIndex, without an overlay. Kinds without table
    /// data return -1, null and '\0'.
    /// </summary>
    public static void GetKindInfo(int i, out int attr, out string name, out char finalChar)
    {
        TokenInfoAttribute info = GetTokenInfo((SuggestionList.b)i);
        if (info == null)
        {
            attr = -1; name = null; finalChar = '\0';
            return;
        }

        attr = (int)info.a * 6;
        name = info.c;
        finalChar = info.b;
    }

    /// <summary>
    /// -1 gives an empty string. Leading entries lose their trailing '(', so "new Foo(" shows as
    /// "new Foo".
    /// </summary>
    public override string GetDisplayText(int i)
    {
        if (i == -1)
            return "";

        if (i < b1.Length)
            return b1[i].TrimEnd('(');
        else
            i -= b1.Length;

        return k.c(i);
    }

    /// <summary>
    /// Counts leading underscores by reading k.n from offset id.h, for at most id.a characters;
    /// "__init" gives 2.
    /// </summary>
    protected override int GetUnderscoreCount(int i)
    {
        if (i < b1.Length)
            return base.GetUnderscoreCount(i);

        ap2 id = k.d[i - b1.Length];
        int rv;
        for (rv = 0; rv < id.a; rv++)
        {
            if (k.n[id.h + rv] != '_')
                break;
        }

        return rv;
    }

    /// <summary>
    /// Insert text matches display text, so a leading entry inserts without its '('; the bracket is
    /// added during commit.
    /// </summary>
    public override string GetInsertText(int i)
    {
        return GetDisplayText(i);
    }

    public override int GetNameLength(int i)
    {
        if (i < b1.Length)
            return base.GetNameLength(i);

        return k.d[i - b1.Length].a;
    }

    /// <summary>
    /// Leading entries and items with flag 64 are never accessible. When e1 is set, an item is
    /// accessible unless flag 128 is set; otherwise flag 1 is required.
    /// </summary>
    public override bool IsAccessible(int i)
    {
        if (i < b1.Length)
            return false;
        i -= b1.Length;

        if (((int)k.d[i].e & 64) != 0)
            return false;
        if (e1)
            return ((int)k.d[i].e & 128) == 0;
        return ((int)k.d[i].e & 1) != 0;
    }

    /// <summary>
    /// An item counts as method-like when its g value is 3 or flag 8 is set.
    /// </summary>
    public override bool IsMethodLike(int i)
    {
        if (i < b1.Length)
            return false;
        i -= b1.Length;

        return k.d[i].g == (a82)3 || ((int)k.d[i].e & 8) != 0;
    }

    /// <summary>
    /// Sets one bit per kind present, so declarations of kinds 2 and 5 give 4 | 32 = 36. Bit 0 is
    /// added whenever any leading entry exists.
    /// </summary>
    public int BuildAttributeMask()
    {
        int options = 0;

        // Passes i + b1.Length because GetKindCode takes full list indexes.
        for (int i = 0; i < k.d.Length; i++)
            options |= (1 << GetKindCode(i + b1.Length));
        if (b1.Length != 0)
            options |= 1;

        return options;
    }

    protected override bool UseUnderscoreFiltering
    {
        get
        {
            // Needs both e1 and the user setting.
            return e1 && p.b4.Settings.CodeCompletion.EnableUnderscoreFiltering;
        }
    }

    public override bool UsesAlternateListGui
    {
        get
        {
            return p.b4.EffectiveSuggestionListGUI == (CppLanguageServiceSettings.SuggestionListGUIType)1;
        }
    }

    public override int DisplayRowCount
    {
        get
        {
            return 11;
        }
    }

    bool is_LC_keyword(string s)
    {
        return p.b4.IsKeyword(s);
    }

    /// <summary>
    /// Picks the text to commit, in this order: a leading entry, a typed keyword unless tab or
    /// enter committed it, the typed text when ':' is pressed on a blank line, and otherwise the
    /// declaration. It returns false only for an out-of-range declaration index or when ind is 0.
    /// </summary>
    public override bool CommitSuggestion(IVsTextView tv, string typed, int i, int ind, char ch, out string s)
    {
        char vc = '\0';
        if (ch == '\t')
        {
            // A tab forces ind to 1, so a tab commit is never rejected by the ind == 0 check
            // below.
            ind = 1;
        }

        string str;
        if (i >= 0 && i < b1.Length)
        {
            str = b1[i];
            // The leading entry's trailing '(' becomes the bracket to type after the name.
            if (str.EndsWith("("))
            {
                str = str.Substring(0, str.Length - 1);
                vc = '(';
            }
            else
                vc = '\0';
        }
        else if (ch != '\t' && ch != '\r' && is_LC_keyword(typed))
        {
            str = typed;
        }
        else if (ch == ':' && BlankLineBeforeCached(tv) == true)
        {
            str = typed;
        }
        else
        {
            // Convert to a declaration index; an index inside b1 that reached this branch, or a
            // negative one, fails the range check.
            i -= b1.Length;
            if (i < 0 || i >= k.d.Length || ind == 0)
            {
                s = null;
                return false;
            }

            ap2 item = k.d[i];
            str = k.c(i);
            // Codes 8, 30 and 21 get '(' after the name when bracket insertion is enabled; the
            // template branch types '<' unless the user already typed '<'.
            if (item.c == (ic2)8 || item.c == (ic2)30 || item.c == (ic2)21)
            {
                if (p.b4.Settings.CodeCompletion.InsertBracketsAfterFunctionCalls)
                    vc = '(';
            }
            else if (e.Settings.CodeCompletion.AutoInsertTemplateBrackets)
            {
                if (item.c == (ic2)30 || item.c == (ic2)31)
                    if (ch != '<')
                        vc = '<';
            }

            // Items with flag 256 are committed by rewriting the word as a call. This throws when
            // k.e.d() is false, and returns true with s left null.
            if (((int)item.e & 256) != 0)
            {
                if (!k.e.d())
                    throw new Exception("Unable to commit matched C function");
                s = null;
                OnCallSuggestionCommitted(tv, br, k.e.c, k.e.a, str, item.e);
                return true;
            }
        }

        // No bracket is used only for a plain commit ended by '\0', tab or newline with no bracket
        // pending.
        bool noBracket = r && (ch == '\0' || ch == '\t' || ch == '\n') && vc == '\0';
        // The snippet span below treats coords as the position just after the committed name.
        SourceCoordinates coords = this.s(tv, str, r, noBracket);
        s = str;

        // On tab, or on enter when snippets exist, a matching shortcut is expanded over the name;
        // "for" ending at column 10 spans columns 7 to 10. An extra tab is typed unless the
        // setting requires the user to press it.
        if (ch == '\t' || (ch == '\r' && n != null))
        {
            VsExpansion value;
            if (n != null && n.TryGetValue(str, out value))
            {
                c1.d1(value, new TextSpan() { iStartLine = coords.Line, iEndLine = coords.Line, iStartIndex = coords.CharOffset - str.Length, iEndIndex = coords.CharOffset });
                if (!p.b4.Settings.CodeCompletion.RequireExtraTabForSnippets)
                    y(tv, '\t');

                return true;
            }
        }

        try
        {
            // Reads the rest of the line. If the bracket is already there, or follows one space,
            // the caret moves past it instead of typing another.
            if (vc != '\0')
            {
                IVsTextLines val;
                ErrorHandler.ThrowOnFailure(tv.GetBuffer(out val));

                int lineLength;
                val.GetLengthOfLine(coords.Line, out lineLength);
                string lineContents;
                ErrorHandler.ThrowOnFailure(val.GetLineText(coords.Line, coords.CharOffset, coords.Line, lineLength, out lineContents));
                if (lineContents.Length >= 1 && lineContents[0] == vc)
                {
                    tv.SetCaretPos(coords.Line, coords.CharOffset + 1);
                }
                else if (lineContents.Length >= 2 && lineContents[0] == ' ' && lineContents[1] == vc)
                {
                    tv.SetCaretPos(coords.Line, coords.CharOffset + 2);
                }
                else
                {
                    if (p.b4.Settings.CodeCompletion.InsertSpacesAfterFunctionCalls)
                        y(tv, ' ');
                    try
                    {
                        // p.p4 stays set only while the bracket is typed; the finally block clears
                        // it even if typing throws.
                        p.p4 = true;

                        y(tv, vc);
                        p.a(vc);

                        int pos, column;
                        // For '<', the closing '>' is typed and the caret returns between the
                        // pair.
                        if (vc == '<' && ErrorHandler.Succeeded(tv.GetCaretPos(out pos, out column)))
                        {
                            y(tv, '>');
                            tv.SetCaretPos(pos, column);
                        }
                    }
                    finally
                    {
                        p.p4 = false;
                    }
                }
            }
        }
        catch (Exception ee)
        {
            // Errors here are logged, and the commit still reports true.
            p.u2.c(ee, "while trying to suggest a function/method call");
        }

        return true;
    }

    /// <summary>
    /// Replaces the word from offset to the span end with a call. The first len characters become
    /// the argument, prefixed by '&amp;' when flag 512 is set. Without flag 1024, name "f" and
    /// argument "x" give "f(x, )" with the caret before ")". With flag 1024 the result is "f(x)"
    /// with the caret after it. A span that is not on this single line, or too short to cover
    /// offset + len, throws.
    /// </summary>
    void OnCallSuggestionCommitted(IVsTextView tv, int line, int offset, int len, string name, uf3 flags)
    {
        TextSpan ts = CompletionListBase.z(tv, -1, -1);
        if (ts.iEndLine != ts.iStartLine || ts.iEndLine != line)
            throw new Exception(string.Format("Unexpected multi-line span ({0}..{1}/{2})", ts.iStartLine, ts.iEndLine, line));
        if (ts.iEndIndex < offset + len)
            throw new Exception(string.Format("Unexpected word span ({0}..{1}/{2} +{3})", ts.iStartIndex, ts.iEndIndex, offset, len));

        string textOnLine;
        ErrorHandler.ThrowOnFailure(tv.GetTextStream(line, offset, line, ts.iEndIndex, out textOnLine));
        string tailEnd = textOnLine.Substring(0, len);
        if (((int)flags & 512) != 0)
            tailEnd = "&" + tailEnd;

        string replacement = "";
        string s = name + "(" + tailEnd;
        if (((int)flags & 1024) == 0)
        {
            s += ", ";
            replacement = ")";
        }
        else
            s += ")";

        s += replacement;
        ErrorHandler.ThrowOnFailure(tv.ReplaceTextOnLine(line, offset, ts.iEndIndex - offset, s, s.Length));
        tv.SetCaretPos(line, offset + s.Length - replacement.Length);
    }

    /// <summary>
    /// Reads line br from column 0 to bn. Whitespace-only text gives true; any other text, or any
    /// exception, gives null.
    /// </summary>
    bool? BlankLineBeforeCached(IVsTextView tv)
    {
        try
        {
            string textOnLine;
            if (ErrorHandler.Succeeded(tv.GetTextStream(br, 0, br, bn, out textOnLine)) && textOnLine.Trim() == "")
            {
                return true;
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// With type-matching icons enabled, flag 16 shows the green image and takes precedence over
    /// flag 32's yellow image; all other rows have no icon.
    /// </summary>
    public override Image GetIcon(int i)
    {
        if (i < b1.Length)
            return null;

        if (p.b4.Settings.CodeCompletion.ShowTypeMatchingIcons)
        {
            uf3 options = k.d[i - b1.Length].e;
            if (((int)options & 16) != 0)
                return VisualGDBLanguageServices.Resources.green6;
            if (((int)options & 32) != 0)
                return VisualGDBLanguageServices.Resources.yellow6;
        }
        return null;
    }

    protected override int SearchPolicy
    {
        get { return 2; }
    }

    /// <summary>
    /// Leading entries and items with flag 16 or 64 (mask 80) rank 0, flag 32 ranks 1, and
    /// everything else ranks 2.
    /// </summary>
    protected override int GetSortRank(int i)
    {
        if (i < b1.Length) return 0;
        uf3 ab = k.d[i - b1.Length].e;
        if (((int)ab & 80) != 0) return 0;
        if (((int)ab & 32) != 0) return 1;
        return 2;
    }

    public override int SuggestionTypeFilter
    {
        get
        {
            return p.b4.SuggestionTypeMask;
        }
        set
        {
            p.b4.SuggestionTypeMask = value;
        }
    }

    /// <summary>
    /// Several source kinds share one image type; unlisted values return -1 cast to sl.
    /// </summary>
    internal static sl MapKind(w11 typ)
    {
        switch (typ)
        {
            case (w11)2:
                return sl.w;
            case (w11)3:
            case (w11)26:
                return sl.f;
            case (w11)1:
            case (w11)4:
                return sl.m;
            case (w11)5:
            case (w11)6:
            case (w11)9:
            case (w11)10:
            case (w11)14:
            case (w11)17:
            case (w11)20:
            case (w11)21:
            case (w11)22:
            case (w11)24:
                return sl.c;
            case (w11)7:
            case (w11)12:
            case (w11)13:
            case (w11)16:
            case (w11)19:
            case (w11)25:
            case (w11)27:
            case (w11)28:
                return sl.k;
            case (w11)8:
                return sl.a1;
            case (w11)11:
                return sl.g;
            case (w11)15:
            case (w11)18:
            case (w11)29:
            case (w11)30:
            case (w11)31:
                return sl.t;
            default:
                return (sl)(-1);
        }
    }

    /// <summary>
    /// True when the typed text starts with a digit, or when nothing is typed yet and the new
    /// character is a digit; otherwise the base class decides.
    /// </summary>
    public override bool? IsNumericStart(string typedTextn, int cueIndex, char newChar)
    {
        if (!string.IsNullOrEmpty(typedTextn) && typedTextn[0] >= '0' && typedTextn[0] <= '9')
            return true;
        if (string.IsNullOrEmpty(typedTextn) && newChar >= '0' && newChar <= '9')
            return true;
        return base.IsNumericStart(typedTextn, cueIndex, newChar);
    }

    public override o61 GetMemberAccessOperator()
    {
        // Hierarchy type 11 gets "." with "->" as the alternative; other types use the base
        // operator.
        if (k.a.d == (HierarchyItemType)11)
            return new o61() { b = ".", a = "->" };
        return base.GetMemberAccessOperator();
    }

    public override void OnTextReplaced(string oldText, string newText)
    {
        base.OnTextReplaced(oldText, newText);
        // Shifts the stored end column bn by the length change, used later by w4 and
        // BlankLineBeforeCached; replacing "ab" with "abcd" adds 2.
        bn += newText.Length - oldText.Length;
    }

    static SuggestionList()
    {
        // Fills the kind table once before any static or instance member reads g.
        g = ReadDescriptions();
    }

    private partial class TokenInfoAttribute : Attribute
    {
        public TokenInfoAttribute(string name, sl imageAttr, char finalChar)
        {
            c = name;
            a = imageAttr;
            b = finalChar;
        }
    }

    private sealed partial class LocationHandler
    {
        internal void OpenLocation(object sender, EventArgs e)
        {
            // Forwards the three parts of the location stored by GetDescription to the host.
            c.p.b4.OpenLocation(b.b, b.a, b.c);
        }
    }
}
