/*
 * Supplies the C++ completion list: list positions hold a short block of special entries first,
 * then the tokens of a completion request. Almost every method therefore checks `index <
 * SpecialItems.Length` and subtracts that length before reading `Request.Tokens`. The special
 * entries are a scope name followed by "(", "new " plus a scope name and "(", or "defined".
 * Per-item kind, icon, selectability, sort priority and filter text come from each token's kind
 * and flags. Icons combine a glyph, read from a static table built by reflection over the
 * SymbolKind attributes, with an accessibility rank. CommitItem inserts the chosen text, may
 * expand a snippet, and may add an opening parenthesis or template bracket.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using Microsoft.VisualStudio.TextManager.Interop;

using ZalmeZa;

internal partial class CompletionListSource : CompletionSourceBase
{
    /// <summary>
    /// Returns null for kinds outside the table, including negative values, so every caller must
    /// cope with a missing glyph.
    /// </summary>
    static GlyphAttribute Tag(SymbolKind t)
    {
        if (t < 0 || (int)t >= KindTable.Length)
            return null;
        return KindTable[(int)t];
    }

    /// <summary>
    /// Reads the first GlyphAttribute on each public static field of SymbolKind and stores it at
    /// the enum's integer value; kinds with no attribute leave a null slot, and values of 11 or
    /// more are dropped, so the table size matches ItemKindCount.
    /// </summary>
    static GlyphAttribute[] GetTags()
    {
        var newtags = new GlyphAttribute[11];
        foreach (var fi in typeof(SymbolKind).GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public))
        {
            SymbolKind t = (SymbolKind)fi.GetValue(null);
            var customAttrs = fi.GetCustomAttributes(typeof(GlyphAttribute), false);
            if (customAttrs != null && customAttrs.Length >= 1 && customAttrs[0] is GlyphAttribute)
            {
                int n = (int)t;
                if (n < newtags.Length)
                    newtags[n] = customAttrs[0] as GlyphAttribute;
            }
        }
        return newtags;
    }

    /// <summary>
    /// Hands the SymbolKind to the base class as an integer; ComputeGlyphMask also uses this value
    /// as a bit position.
    /// </summary>
    protected override int GetKindIndex(int index)
    {
        return (int)EntryKind(index);
    }

    /// <summary>
    /// Takes a full list index, not a token index: every special entry reports Keyword, methods and
    /// plain functions share Method, both template kinds become GenericType, and any unlisted token
    /// kind falls back to Variable.
    /// </summary>
    SymbolKind EntryKind(int index)
    {
        if (index < SpecialItems.Length)
            return SymbolKind.Keyword;

        switch (Request.Tokens[index - SpecialItems.Length].Kind)
        {
            case TokenKind.Class:
                return SymbolKind.Class;
            case TokenKind.Field:
                return SymbolKind.Field;
            case TokenKind.Method:
            case TokenKind.Function:
                return SymbolKind.Method;
            case TokenKind.Namespace:
                return SymbolKind.Namespace;
            case TokenKind.Macro:
                return SymbolKind.Macro;
            case TokenKind.Variable:
                return SymbolKind.Variable;
            case TokenKind.Property:
                return SymbolKind.Property;
            case TokenKind.Interface:
                return SymbolKind.Interface;
            case TokenKind.Event:
                return SymbolKind.Event;
            case TokenKind.FunctionTemplate:
            case TokenKind.ClassTemplate:
                return SymbolKind.GenericType;
            default:
                return SymbolKind.Variable;
        }
    }

    internal CompletionContext Session
    {
        get { return context; }
    }

    /// <summary>
    /// SpecialItems starts empty and is replaced by the mode switch below; every index calculation
    /// in the class depends on its final length.
    /// </summary>
    public CompletionListSource(CompletionContext context, CompletionRequest request, int autocompleteLength, int additionalAutocompleteLength, DeclarationKind mode, DateTime timeStamp, Dictionary<string, VsExpansion> multipleSnippetExpansions, ExpansionSession expander, bool autoCommit)
        : base(context, autocompleteLength, additionalAutocompleteLength)
    {
        this.Request = request;
        this.Mode = mode;
        this.SpecialItems = new string[0];
        this.Snippets = multipleSnippetExpansions;
        this.Expander = expander;
        this.AutoCommit = autoCommit;
        this.Timestamp = timeStamp;

        if (this.Request.Symbols != null && context.Package.ConnectionUID < 10)
            CompleteInformationAsync();

        SymbolInfo info = request.Info;
        // Underscore filtering and the global auto-select rule in IsSelectableItem apply only when
        // the request's scope is global.
        IsUnderscoreFiltered = info.IsGlobalScope();

        switch (mode)
        {
            case DeclarationKind.Function:
                if (!string.IsNullOrEmpty(request.Info.ScopeName))
                    SpecialItems = new string[] { request.Info.ScopeName + "(" };  // We add the open brace so that on tab-completion after a prototype, we enter the arguments
                break;
            // Prefers "new " plus the scope name and falls back to the preferred symbol name; if
            // both are empty, no special entry is added.
            case DeclarationKind.Constructor:
                if (!string.IsNullOrEmpty(request.Info.ScopeName))
                    SpecialItems = new string[] { "new " + request.Info.ScopeName + "(" };
                else if (!string.IsNullOrEmpty(request.Info.PreferredSymbolName))
                    SpecialItems = new string[] { request.Info.PreferredSymbolName + "(" };
                break;
            // "defined" has no trailing "(", so committing it adds no brace.
            case DeclarationKind.Defined:
                SpecialItems = new string[] { "defined" };
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// Special entries come first, so a request with 20 tokens and one special entry shows 21
    /// items.
    /// </summary>
    public override int ItemCount
    {
        get { return Request.GetCount() + SpecialItems.Length; }
    }

    /// <summary>
    /// Returns null with all outputs cleared when tips are disabled or the item is a special entry;
    /// snippet shortcuts get the formatted expansion instead of a symbol description.
    /// </summary>
    public override string GetDeclarationTip(int index, bool useExtendedDescription, out string memberTag, out string memberComment, out EventHandler jumpToDefinition)
    {
        if (!context.Package.GlobalOptions.CodeCompletion.EnableDeclarationTips)
        {
            memberTag = null;
            memberComment = null;
            jumpToDefinition = null;
            return null;
        }

        if (index < SpecialItems.Length)
        {
            memberTag = null;
            memberComment = null;
            jumpToDefinition = null;
            return null;
        }
        index -= SpecialItems.Length;

        string symbol = Request.GetName(index);

        VsExpansion expansion;
        if (Snippets != null && Snippets.TryGetValue(symbol, out expansion))
        {
            memberTag = null;
            memberComment = null;
            jumpToDefinition = null;
            return context.Package.FormatExpansion(expansion);
        }

        using (context.Log.block("Building declaration description for {0}", symbol))
        {
            SymbolDeclaration declaration;
            // Receives the token index, with the special offset already removed, and the session
            // start position; the declaration it outputs feeds the summary and the jump handler
            // below.
            string res = context.FormatSymbolForDeclTips(startLine, startColumn, Mode == DeclarationKind.Constructor, Request, index, useExtendedDescription, out declaration);

            if (!context.Log.Verbose)
                if (string.IsNullOrEmpty(res))
                    context.Log.print("Description for {0}: empty", symbol);
                else
                    context.Log.print("Description for {0}: {1} characters, {2} lines", symbol, res.Length, res.Split('\n').Length);

            // The structured-comment description replaces the plain text only when it is non-null.
            if (context.Package.GlobalOptions.CodeCompletion.ParseStructuredCommentsInTooltips)
                res = StructuredComment.FormatAsDescription(declaration) ?? res;

            memberTag = "Declared: ";
            memberComment = StructuredComment.ToShortSummary(declaration);
            // The handler captures the declaration and jumps to its file, line and column only
            // when invoked, not when the tip is built.
            jumpToDefinition = new EventHandler(delegate(object sender, EventArgs args)
            {
                context.Package.JumpToEntry(declaration.File, declaration.Line, declaration.Column);
            });
            return res;
        }
    }

    /// <summary>
    /// Deprecated tokens get a dedicated icon. Every other token gets `glyph * 6 + rank`, giving
    /// each glyph a block of six slots; for example, a glyph value of 3 with a rank value of 1
    /// gives index 19.
    /// </summary>
    public override int GetImageIndex(int index)
    {
        if (index < SpecialItems.Length)
            return context.Package.GetIconIndex(ImageKey.Keyword);
        index -= SpecialItems.Length;

        if ((Request.Tokens[index].Flags & TypeFlags.Deprecated) == TypeFlags.Deprecated)
            return context.Package.GetIconIndex(ImageKey.Deprecated);

        Accessibility access = Request.Tokens[index].Visibility;
        SortRank rank;
        // Any accessibility other than Private or Protected, including unknown values, ranks as
        // Public.
        switch (access)
        {
            case Accessibility.Private: rank = SortRank.Private; break;
            case Accessibility.Protected: rank = SortRank.Protected; break;
            case Accessibility.Public:
            default:
                rank = SortRank.Public; break;
        }

        // EntryKind expects a full list index, so the special offset is added back here.
        SymbolKind t = EntryKind(index + SpecialItems.Length);
        // Variable is the glyph used when the kind has no table entry.
        SymbolGlyph glyph = SymbolGlyph.Variable;
        GlyphAttribute tag = Tag(t);
        if (tag != null)
            glyph = tag.Glyph;

        return (int)glyph * 6 + (int)rank;
    }

    /// <summary>
    /// Returns the first slot (rank 0) of the glyph's block together with the attribute's text, or
    /// -1 and null when the kind has no attribute.
    /// </summary>
    public static void GetKindAndText(int kind, out int imageIndex, out string text)
    {
        GlyphAttribute tag = Tag((SymbolKind)kind);
        if (tag == null)
        {
            imageIndex = -1;
            text = null;
            return;
        }
        imageIndex = (int)tag.Glyph * 6;
        text = tag.Text;
    }

    /// <summary>
    /// An index of -1 means nothing is selected and yields "". A special entry such as "Foo(" is
    /// shown as "Foo".
    /// </summary>
    public override string GetItemText(int index)
    {
        if (index == -1)
            return "";
        if (index < SpecialItems.Length)
            return SpecialItems[index].TrimEnd('(');
        index -= SpecialItems.Length;
        return Request.GetName(index);
    }

    /// <summary>
    /// Counts leading underscores by scanning the request's shared Text from the token's Offset,
    /// within its Length: "__init" gives 2, and a name made only of underscores gives its full
    /// length.
    /// </summary>
    protected override int CountLeadingUnderscores(int index)
    {
        if (index < SpecialItems.Length)
            return base.CountLeadingUnderscores(index);

        TokenEntry entry = Request.Tokens[index - SpecialItems.Length];
        int count = 0;
        for (; count < entry.Length; count++)
        {
            if (Request.Text[entry.Offset + count] != '_')
                break;
        }
        return count;
    }

    /// <summary>
    /// Filtering matches against exactly the text shown in the list.
    /// </summary>
    public override string GetFilterText(int index)
    {
        return GetItemText(index);
    }

    /// <summary>
    /// For tokens, the name length is the token's span length within Request.Text.
    /// </summary>
    public override int GetNameLength(int index)
    {
        if (index < SpecialItems.Length)
            return base.GetNameLength(index);
        return Request.Tokens[index - SpecialItems.Length].Length;
    }

    /// <summary>
    /// Special entries are never auto-selected. NoAutoSelect always blocks selection; at global
    /// scope a token is selectable unless it has NoGlobalAutoSelect, and elsewhere it needs the
    /// AutoSelect flag.
    /// </summary>
    public override bool IsSelectableItem(int index)
    {
        if (index < SpecialItems.Length)
            return false;
        index -= SpecialItems.Length;

        if ((Request.Tokens[index].Flags & TypeFlags.NoAutoSelect) != 0)
            return false;
        if (IsUnderscoreFiltered)
            return (Request.Tokens[index].Flags & TypeFlags.NoGlobalAutoSelect) == 0;
        return (Request.Tokens[index].Flags & TypeFlags.AutoSelect) != 0;
    }

    public override bool IsOverridable(int index)
    {
        if (index < SpecialItems.Length)
            return false;
        index -= SpecialItems.Length;
        // A token counts as overridable either through virtual access or through the Overridable
        // flag.
        return Request.Tokens[index].Access == AccessKind.Virtual || (Request.Tokens[index].Flags & TypeFlags.Overridable) != 0;
    }

    /// <summary>
    /// Sets one bit per kind present. For example, tokens whose kind values are 2 and 5, plus any
    /// special entry (which sets bit 0), give 4 | 32 | 1 = 37.
    /// </summary>
    public int ComputeGlyphMask()
    {
        int mask = 0;
        for (int i = 0; i < Request.Tokens.Length; i++)
            mask |= 1 << GetKindIndex(i + SpecialItems.Length);
        if (SpecialItems.Length != 0)
            mask |= 1;
        return mask;
    }

    protected override bool UnderscoreFilteringEnabled
    {
        get
        {
            // Requires both a global-scope request and the user option.
            return IsUnderscoreFiltered && context.Package.GlobalOptions.CodeCompletion.EnableUnderscoreFiltering;
        }
    }

    public override bool SmartSuggestionUIEnabled
    {
        get
        {
            return context.Package.GlobalOptions.CodeCompletion.EnableSmartSuggestionUI;
        }
    }

    public override int ItemKindCount
    {
        get
        {
            // Matches the 11-slot table built by GetTags.
            return 11;
        }
    }

    bool HaveDefaultScope(string srcFile)
    {
        return context.Package.HaveDefaultScope(srcFile);
    }

    /// <summary>
    /// Chooses the text and a pending brace character, inserts the text, then either expands a
    /// snippet or handles the brace. A Tab forces typedLength to 1 so that the "nothing typed"
    /// rejection below does not apply to Tab commits.
    /// </summary>
    public override bool CommitItem(IVsTextView view, string symbol, int selectIndex, int typedLength, char ch, out string insertText)
    {
        char braceFlags = '\0';
        if (ch == '\t')
            typedLength = 1;

        string text;
        // A trailing "(" on a special entry is removed from the inserted text and becomes the
        // pending brace.
        if (selectIndex >= 0 && selectIndex < SpecialItems.Length)
        {
            text = SpecialItems[selectIndex];
            if (text.EndsWith("("))
            {
                text = text.Substring(0, text.Length - 1);
                braceFlags = '(';
            }
            else
                braceFlags = '\0';
        }
        else if (ch != '\t' && ch != '\r' && HaveDefaultScope(symbol))
        {
            // The user has typed the default scope manually, so accept it as is
            text = symbol;
        }
        else if (ch == ':' && LineIsWhitespace(view) == true)
        {
            // When ':' is typed and only whitespace precedes the session start, the typed symbol
            // is kept instead of the selected item; LineIsWhitespace returns only true or null,
            // hence the comparison with true.
            text = symbol;
        }
        else
        {
            // Converts to a token index and returns false with null insertText for a negative
            // index or when nothing has been typed.
            selectIndex -= SpecialItems.Length;
            if (selectIndex < 0 || selectIndex > Request.Tokens.Length || typedLength == 0)
            {
                insertText = null;
                return false;
            }

            TokenEntry item = Request.Tokens[selectIndex];
            text = Request.GetName(selectIndex);
            // FunctionTemplate is caught by this first branch, so the '<' branch below is reached
            // only by ClassTemplate entries. No '<' is added when the user is typing '<'
            // themselves.
            if (item.Kind == TokenKind.Method || item.Kind == TokenKind.FunctionTemplate || item.Kind == TokenKind.Function)
            {
                if (context.Package.GlobalOptions.CodeCompletion.InsertBracketsAfterFunctionCalls)
                    braceFlags = '(';
            }
            else if (EditorPackage.GlobalOptions.CodeCompletion.AutoInsertTemplateBrackets)
            {
                if (item.Kind == TokenKind.FunctionTemplate || item.Kind == TokenKind.ClassTemplate)
                {
                    if (ch != '<')
                        braceFlags = '<';
                }
            }
        }

        // The final argument is true only when auto-committing, the key is not a space, and no
        // brace is pending.
        SourceCoordinates end = InsertCompletionText(view, text, AutoCommit, AutoCommit && ch != ' ' && braceFlags == 0);
        insertText = text;

        // On Tab or Enter, a snippet shortcut's inserted span (from end minus the text length up
        // to end) is replaced by the expansion, optionally followed by a Tab into it. Brace
        // handling is then skipped.
        if ((ch == '\t' || ch == '\r') && Snippets != null)
        {
            VsExpansion expansion;
            if (Snippets.TryGetValue(text, out expansion))
            {
                Expander.InsertExpansion(expansion, new TextSpan { iStartLine = end.Line, iEndLine = end.Line, iStartIndex = end.CharOffset - text.Length, iEndIndex = end.CharOffset });
                if (!context.Package.GlobalOptions.CodeCompletion.RequireExtraTabForSnippets)
                    TypeChar(view, '\t');
                return true;
            }
        }

        // Any failure while adding the brace is logged quietly, and the commit still reports
        // success.
        try
        {
            if (braceFlags != 0)
            {
                IVsTextLines textBuffer;
                Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(view.GetBuffer(out textBuffer));
                int lineLength;
                textBuffer.GetLengthOfLine(end.Line, out lineLength);
                string rest;
                // Reads the rest of the line after the inserted text to see whether the brace is
                // already there.
                Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(textBuffer.GetLineText(end.Line, end.CharOffset, end.Line, lineLength, out rest));

                // If the brace is already there, don't modify text, just move the caret past it.
                if (rest.Length >= 1 && rest[0] == braceFlags)
                    view.SetCaretPos(end.Line, end.CharOffset + 1);
                else if (rest.Length >= 2 && rest[0] == ' ' && rest[1] == braceFlags)
                    view.SetCaretPos(end.Line, end.CharOffset + 2);
                else
                {
                    // The optional space goes before the brace, so "foo" becomes "foo (" when that
                    // option is on.
                    if (context.Package.GlobalOptions.CodeCompletion.InsertSpacesAfterFunctionCalls)
                        TypeChar(view, ' ');

                    try
                    {
                        // The flag is raised only while these characters are typed and is cleared
                        // in finally even if typing throws.
                        context.TabWasInserted = true;
                        TypeChar(view, braceFlags);
                        context.AutoInsertClosingBrace(braceFlags);

                        // Special care for templates: they may have closing brace inside. Typically vector<int> should
                        // complete with the closing brace.
                        int curline, curcol;
                        // The caret position is captured after '<' is typed, so typing '>' and
                        // restoring the caret leaves it between the brackets.
                        if (braceFlags == '<' && Microsoft.VisualStudio.ErrorHandler.Succeeded(view.GetCaretPos(out curline, out curcol)))
                        {
                            TypeChar(view, '>');
                            view.SetCaretPos(curline, curcol);
                        }
                    }
                    finally
                    {
                        context.TabWasInserted = false;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            context.Log.HandleThrowableSilently(ex, "while trying to suggest a function/method call");
        }
        return true;
    }

    /// <summary>
    /// Returns true only when the text from column 0 to the session's start column is blank;
    /// otherwise, or on any failure, it returns null, never false.
    /// </summary>
    bool? LineIsWhitespace(IVsTextView view)
    {
        try
        {
            string swhole;
            if (Microsoft.VisualStudio.ErrorHandler.Succeeded(view.GetTextStream(startLine, 0, startLine, startColumn, out swhole)) && swhole.Trim() == "")
                return true;
        }
        catch { }
        return null;
    }

    /// <summary>
    /// The type-match icon is green for an exact match and yellow for a partial one, and is shown
    /// only when the option is on; special entries never get one.
    /// </summary>
    public override Image GetTypeIcon(int index)
    {
        if (index < SpecialItems.Length)
            return null;
        if (context.Package.GlobalOptions.CodeCompletion.ShowTypeMatchingIcons)
        {
            // Finding match rank for type expressions
            TypeFlags match = Request.Tokens[index - SpecialItems.Length].Flags;
            if ((match & TypeFlags.ExactMatch) != 0)
                return CppLanguageService.Properties.Resources.green6;
            if ((match & TypeFlags.PartialMatch) != 0)
                return CppLanguageService.Properties.Resources.yellow6;
        }
        return null;
    }

    protected override int IconCount
    {
        get { return 2; }
    }

    /// <summary>
    /// Priority 0 for special entries and for tokens with ExactMatch or NoAutoSelect, 1 for
    /// PartialMatch, and 2 for everything else.
    /// </summary>
    protected override int GetSortPriority(int index)
    {
        if (index < SpecialItems.Length)
            return 0;

        TypeFlags tm = Request.Tokens[index - SpecialItems.Length].Flags;

        if ((tm & (TypeFlags.ExactMatch | TypeFlags.NoAutoSelect)) != 0)
            return 0;

        if ((tm & TypeFlags.PartialMatch) != 0)
            return 1;

        return 2;
    }

    /// <summary>
    /// The preference is stored in the global options, so it is shared across sessions rather than
    /// kept per list.
    /// </summary>
    public override int TypeMaskPreference
    {
        get
        {
            return context.Package.GlobalOptions.CodeCompletion.Preferences.DefaultTypeMask;
        }
        set
        {
            context.Package.GlobalOptions.CodeCompletion.Preferences.DefaultTypeMask = value;
        }
    }

    /// <summary>
    /// Categories not listed return -1 cast to SymbolGlyph, which is not a named glyph, so callers
    /// must check for it.
    /// </summary>
    internal static SymbolGlyph MapSymbolToKind(SymbolCategory category)
    {
        switch (category)
        {
            case SymbolCategory.Struct:
                return SymbolGlyph.Struct;
            case SymbolCategory.Union:
            case SymbolCategory.UnionTemplate:
                return SymbolGlyph.Union;
            case SymbolCategory.Class:
            case SymbolCategory.ClassTemplate:
                return SymbolGlyph.Class;
            case SymbolCategory.Function:
            case SymbolCategory.Method:
            case SymbolCategory.Constructor:
            case SymbolCategory.Destructor:
            case SymbolCategory.Operator:
            case SymbolCategory.FunctionTemplate:
            case SymbolCategory.ConversionFunction:
            case SymbolCategory.StaticMethod:
            case SymbolCategory.VirtualMethod:
            case SymbolCategory.Lambda:
                return SymbolGlyph.Function;
            case SymbolCategory.Variable:
            case SymbolCategory.Field:
            case SymbolCategory.Parameter:
            case SymbolCategory.EnumConstant:
            case SymbolCategory.LocalVariable:
            case SymbolCategory.StaticField:
            case SymbolCategory.TemplateParameter:
            case SymbolCategory.GlobalVariable:
                return SymbolGlyph.Variable;
            case SymbolCategory.Namespace:
                return SymbolGlyph.Namespace;
            case SymbolCategory.Macro:
                return SymbolGlyph.Macro;
            case SymbolCategory.Enum:
            case SymbolCategory.EnumClass:
                return SymbolGlyph.Enum;
            default:
                return (SymbolGlyph)(-1);
        }
    }

    /// <summary>
    /// Commits when the typed value starts with a digit, or when nothing is typed yet and the key
    /// is a digit; otherwise the base class decides.
    /// </summary>
    public override bool? ShouldCommitOnDigit(string val, int iterating, char ch)
    {
        if (!string.IsNullOrEmpty(val) && val[0] >= '0' && val[0] <= '9')
            return true;
        else if (string.IsNullOrEmpty(val) && ch >= '0' && ch <= '9')
            return true;
        return base.ShouldCommitOnDigit(val, iterating, ch);
    }

    /// <summary>
    /// Only for C++: if the character just before the caret is '.', it is replaced by "-&gt;".
    /// startColumn grows by one because the line before the completion start is now one character
    /// longer. Any failure leaves the text unchanged.
    /// </summary>
    public override void ConvertDotToArrow(IVsTextView view)
    {
        if (Request.Info.Language == LanguageId.Cpp)
        {
            try
            {
                int line, col;
                if (Microsoft.VisualStudio.ErrorHandler.Failed(view.GetCaretPos(out line, out col)) || col < 1)
                    return;

                string whole;
                if (Microsoft.VisualStudio.ErrorHandler.Failed(view.GetTextStream(line, col - 1, line, col, out whole)) || whole != ".")
                    return;

                view.ReplaceTextOnLine(line, col - 1, 1, "->", "->".Length);
                this.startColumn++;
            }
            catch { }
        }
    }

    /// <summary>
    /// Fills KindTable once, before any static or instance use of Tag.
    /// </summary>
    static CompletionListSource()
    {
        KindTable = GetTags();
    }

    private partial class GlyphAttribute : Attribute
    {
        /// <summary>
        /// Pairs the display text for a kind with the glyph used to build its icon index.
        /// </summary>
        public GlyphAttribute(string text, SymbolGlyph glyph)
        {
            this.Text = text;
            this.Glyph = glyph;
        }
    }
}
