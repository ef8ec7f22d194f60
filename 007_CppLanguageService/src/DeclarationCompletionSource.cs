/*
 * Supplies a C++ completion list built from a completion context, with synthetic suggestion
 * entries placed before the context's items. Every index-based member first checks whether the
 * index falls among the extra entries. If not, it subtracts their count and reads context.Items,
 * so list index i maps to context item i minus extraItems.Length. Member kinds map to ItemKind,
 * and the ItemKindAttribute on each ItemKind field gives the SymbolKind that picks the icon row.
 * Committing inserts the name, may expand a snippet with the same name, and may then type a
 * bracket through simulated keystrokes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using Microsoft.VisualStudio.TextManager.Interop;

partial class DeclarationCompletionSource : CompletionListBase
{
    /// <summary>
    /// Attached to ItemKind enum fields to give each kind a display name and the SymbolKind used
    /// for its icon.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    class ItemKindAttribute : Attribute
    {
        public readonly string Name;
        public readonly SymbolKind Kind;

        public ItemKindAttribute(string name, SymbolKind kind)
        {
            this.Name = name;
            this.Kind = kind;
        }
    }

    /// <summary>
    /// Filled once when the type is initialized, and indexed by the integer value of ItemKind.
    /// </summary>
    private static readonly ItemKindAttribute[] kindAttributes = LoadKindAttributes();

    private readonly CompletionContext context;
    private readonly CompletionMode mode;
    /// <summary>
    /// These entries are shown before the context items, and the constructor chooses them by
    /// completion mode. An entry ending in '(' makes the commit type a parenthesis after it.
    /// </summary>
    private readonly string[] extraItems;
    /// <summary>
    /// Maps item names to snippets. It may be null, and each lookup checks for that.
    /// </summary>
    private readonly Dictionary<string, Microsoft.VisualStudio.TextManager.Interop.VsExpansion> snippets;
    private readonly ExpansionHost expansionHost;
    private readonly bool smartInsert;
    private readonly DateTime creationTime;
    /// <summary>
    /// Computed once from the target. It switches selectability to the NonPreprocessor flag and
    /// enables underscore filtering.
    /// </summary>
    private readonly bool preprocessorContext;

    /// <summary>
    /// Returns null for values outside the table, and also for kinds whose field had no attribute.
    /// </summary>
    private static ItemKindAttribute GetKindAttribute(ItemKind c)
    {
        int a = (int)c;
        return (a >= 0 && a < kindAttributes.Length) ? kindAttributes[a] : null;
    }

    /// <summary>
    /// Reads the ItemKindAttribute of each public static field of ItemKind and stores it at the
    /// slot equal to that field's integer value. The table has 11 slots, so values of 11 or more
    /// are skipped.
    /// </summary>
    private static ItemKindAttribute[] LoadKindAttributes()
    {
        var c = new ItemKindAttribute[11];
        foreach (var z in typeof(ItemKind).GetFields(BindingFlags.Static | BindingFlags.Public))
        {
            var aa = (ItemKind)z.GetValue(null);
            var ab = z.GetCustomAttributes(typeof(ItemKindAttribute), false);
            // Only the first attribute counts, and fields without one leave their slot null.
            if (ab != null && ab.Length >= 1 && ab[0] is ItemKindAttribute)
            {
                int i = (int)aa;
                if (i < c.Length)
                    c[i] = ab[0] as ItemKindAttribute;
            }
        }
        return c;
    }

    protected override int GetItemKindCode(int index)
    {
        return (int)GetItemKind(index);
    }

    /// <summary>
    /// Indexes below the extra-entry count are suggestions, and the rest are shifted down. For
    /// example, with one extra entry, list index 3 reads context.Items[2].
    /// </summary>
    private ItemKind GetItemKind(int index)
    {
        if (index < extraItems.Length)
            return ItemKind.Suggestion;
        index -= extraItems.Length;

        switch (context.Items[index].Kind)
        {
            case MemberKind.Field:
                return ItemKind.Field;
            case MemberKind.Class:
                return ItemKind.Class;
            // Functions and methods share the Function kind, and both template kinds share
            // Template.
            case MemberKind.Function:
            case MemberKind.Method:
                return ItemKind.Function;
            case MemberKind.Macro:
                return ItemKind.Macro;
            case MemberKind.Keyword:
                return ItemKind.Keyword;
            case MemberKind.Variable:
                return ItemKind.Variable;
            case MemberKind.Typedef:
                return ItemKind.Typedef;
            case MemberKind.Enum:
                return ItemKind.Enum;
            case MemberKind.EnumConstant:
                return ItemKind.EnumValue;
            case MemberKind.FunctionTemplate:
            case MemberKind.ClassTemplate:
                return ItemKind.Template;
            // Any member kind not listed here shows as a variable.
            default:
                return ItemKind.Variable;
        }
    }

    internal CompletionSession ParentSession
    {
        get
        {
            return controller;
        }
    }

    public DeclarationCompletionSource(CompletionSession Controller, CompletionContext loweLevelView, int MaxPos, int StartPos, CompletionMode mode, DateTime tooltip, 
        Dictionary<string, Microsoft.VisualStudio.TextManager.Interop.VsExpansion> snippets, ExpansionHost expansionHost, bool smartInsert)
        : base(Controller, MaxPos, StartPos)
    {
        // extraItems starts empty, so members that compare against its length still work when no
        // mode adds entries.
        context = loweLevelView; this.mode = mode; extraItems = new string[0];
        this.snippets = snippets;
        this.expansionHost = expansionHost;
        this.smartInsert = smartInsert;
        creationTime = tooltip;

        // Legacy support is set up only when the context has a document and the package version is
        // below 10.
        if (context.Document != null && Controller.Package.Version < 10)
            InitializeLegacySupport();

        var srcFilter = loweLevelView.Target;
        preprocessorContext = srcFilter.IsPreprocessorContext();
        // Extra entries by mode: ConstructorCall with type name Foo gives "Foo(". NewExpression
        // gives "new Foo(", or without a type name the function name plus '('.
        // PreprocessorCondition gives "defined". Any other mode keeps the empty array.
        switch (mode)
        {
            case CompletionMode.ConstructorCall:
                if (!string.IsNullOrEmpty(loweLevelView.Target.TypeName))
                    extraItems = new[] { loweLevelView.Target.TypeName + "(" };
                break;
            case CompletionMode.NewExpression:
                if (!string.IsNullOrEmpty(loweLevelView.Target.TypeName))
                    extraItems = new[] { "new " + loweLevelView.Target.TypeName + "(" };
                else if (!string.IsNullOrEmpty(loweLevelView.Target.FunctionName))
                    extraItems = new[] { loweLevelView.Target.FunctionName + "(" };
                break;
            case CompletionMode.PreprocessorCondition:
                extraItems = new[] { "defined" };
                break;
        }
    }

    public override int ItemCount
    {
        get
        {
            // The count is the context count plus the extra entries.
            return context.GetItemCount() + extraItems.Length;
        }
    }

    public override string GetDescription(int index, bool full, out string info, out string language, out EventHandler goTo)
    {
        // With declaration tips disabled, nothing is shown and all out values are null. Extra
        // entries are handled the same way just below.
        if (!ParentSession.Package.Settings.CodeCompletion.EnableDeclarationTips)
        {
            info = null; language = info; goTo = null;
            return null;
        }
        if (index < extraItems.Length)
        {
            info = null; language = info; goTo = null;
            return null;
        }
        index -= extraItems.Length;
        var name = context.GetItemName(index);
        Microsoft.VisualStudio.TextManager.Interop.VsExpansion ex;
        // A snippet with the same name wins over the declaration, and its description carries no
        // location or navigation.
        if (this.snippets != null && this.snippets.TryGetValue(name, out ex))
        {
            info = null; language = null; goTo = null;
            return ParentSession.Package.GetSnippetDescription(ex);
        }

        using (ParentSession.Log.BeginScope("Building declaration description for {0}", name))
        {
            // Passes whether the mode is NewExpression, and goToLocation receives the declaration
            // location that is used for the info text and navigation.
            var description = ParentSession.BuildDeclarationDescription(Window, MaxPosition, mode == CompletionMode.NewExpression, context, index, full, out var goToLocation);

            // Length and line count are computed only when logging is not suppressed. For example,
            // "int f();\nint g();" logs 17 characters, 2 lines.
            if (!ParentSession.Log.IsSuppressed)
            {
                if (string.IsNullOrEmpty(description))
                    ParentSession.Log.WriteLine("Description for {0}: empty", name);
                else
                    ParentSession.Log.WriteLine("Description for {0}: {1} characters, {2} lines", name, description.Length, description.Split('\n').Length);
            }

            info = "Declared: ";
            language = LocationFormatter.Format(goToLocation);
            // The handler captures goToLocation and navigates only when invoked, not when the
            // description is built.
            goTo = delegate(object send, EventArgs e)
            {
                ParentSession.Package.NavigateTo(goToLocation.FileName, goToLocation.Line, goToLocation.Column);
            };

            return description;
        }
    }

    /// <summary>
    /// The icon index is symbol kind times 6 plus the access value, so each kind owns six
    /// consecutive slots. A kind with value k and access a lands at k*6+a.
    /// </summary>
    public override int GetImageIndex(int index)
    {
        // Extra entries use the package's suggestion glyph instead of the kind*6 scheme.
        if (index < extraItems.Length)
            return ParentSession.Package.GetGlyphIndex(IconCatalog.Glyph.Suggestion);
        index -= extraItems.Length;

        // Keyword-flagged items get the keyword glyph before access or kind is looked at.
        if ((context.Items[index].Flags & ItemFlags.Keyword) == ItemFlags.Keyword)
            return ParentSession.Package.GetGlyphIndex(IconCatalog.Glyph.Keyword);

        ImageKind access;
        // Private and Protected map directly, and any other access level shows as public.
        switch (context.Items[index].Access)
        {
            case AccessLevel.Private:
                access = ImageKind.Private;
                break;
            case AccessLevel.Protected:
                access = ImageKind.Protected;
                break;
            default:
                access = ImageKind.Public;
                break;
        }

        // GetItemKind expects a list index, so the extra-entry count is added back after the
        // earlier subtraction.
        var kind = GetItemKind(index + extraItems.Length);
        // Variable is the fallback when the item kind has no attribute.
        var symbolKind = SymbolKind.Variable;
        var attribute = GetKindAttribute(kind);
        if (attribute != null)
            symbolKind = attribute.Kind;
        return (int)symbolKind * 6 + (int)access;
    }

    /// <summary>
    /// Gives the first icon slot (kind*6) and the display name for an item kind code. Codes with no
    /// attribute give -1 and null.
    /// </summary>
    public static void GetKindImageInfo(int imageType, out int index, out string name)
    {
        var v = GetKindAttribute((ItemKind)imageType);
        if (v == null)
        {
            index = -1;
            name = null;
        }
        else
        {
            index = (int)v.Kind * 6;
            name = v.Name;
        }
    }

    public override string GetItemText(int index)
    {
        // -1 means no selection and yields an empty string.
        if (index == -1) return "";
        // Extra entries drop their trailing '(', so "Foo(" shows as "Foo".
        if (index < extraItems.Length) return extraItems[index].TrimEnd('(');
        index -= extraItems.Length;
        return context.GetItemName(index);
    }

    /// <summary>
    /// Counts underscores straight from the shared name buffer at the item's offset, stopping at
    /// the name length. For example, "__init" gives 2 and "_" gives 1.
    /// </summary>
    protected override int CountLeadingUnderscores(int index)
    {
        if (index < extraItems.Length)
            return base.CountLeadingUnderscores(index);

        var t = context.Items[index - extraItems.Length];
        int i = 0;
        for (; i < t.NameLength; i++)
        {
            if (context.NameBuffer[t.NameOffset + i] != '_')
                break;
        }
        return i;
    }

    public override string GetDisplayText(int index)
    {
        return GetItemText(index);
    }

    /// <summary>
    /// Context items filter over their stored name length, and extra entries fall back to the base
    /// rule.
    /// </summary>
    public override int GetFilterLength(int index)
    {
        if (index < extraItems.Length)
            return base.GetFilterLength(index);
        return context.Items[index - extraItems.Length].NameLength;
    }

    /// <summary>
    /// Extra entries and highlighted items are never selectable. In a preprocessor context, an item
    /// is selectable unless flagged NonPreprocessor, and the Selectable flag is ignored. Elsewhere
    /// only the Selectable flag decides.
    /// </summary>
    public override bool IsSelectableItem(int index)
    {
        if (index < extraItems.Length) return false;
        index -= extraItems.Length;
        if ((context.Items[index].Flags & ItemFlags.Highlighted) != 0) return false;
        if (preprocessorContext) return (context.Items[index].Flags & ItemFlags.NonPreprocessor) == 0;
        return (context.Items[index].Flags & ItemFlags.Selectable) != 0;
    }

    public override bool IsDeprecatedItem(int index)
    {
        if (index < extraItems.Length) return false;
        index -= extraItems.Length;

        // An item counts as deprecated either through its availability or through its flag.
        return (context.Items[index].Availability == FunctionKind.Deprecated ||
            (context.Items[index].Flags & ItemFlags.Deprecated) != 0);
    }

    /// <summary>
    /// Sets bit k for each item kind code k present. For example, items with codes 3 and 5 give
    /// 0b101000, which is 40. Bit 0 is set whenever extra entries exist.
    /// </summary>
    public int ComputeTypeMask()
    {
        int mask = 0;
        // i + extraItems.Length turns a context index into the list index that GetItemKindCode
        // expects.
        for (int i = 0; i < context.Items.Length; i++)
            mask |= 1 << GetItemKindCode(i + extraItems.Length);
        if (extraItems.Length != 0)
            mask |= 1;
        return mask;
    }

    protected override bool UsesUnderscoreFiltering
    {
        get
        {
            // Underscore filtering applies only in a preprocessor context, and only when the
            // setting is on.
            return preprocessorContext && ParentSession.Package.Settings.CodeCompletion.EnableUnderscoreFiltering;
        }
    }

    public override bool ShowsSmartSuggestions
    {
        get
        {
            return ParentSession.Package.Settings.CodeCompletion.EnableSmartSuggestionUI;
        }
    }
    public override int MaxVisibleItems
    {
        get
        {
            return 11;
        }
    }

    /// <summary>
    /// Reserved words keep the typed text instead of the selected item.
    /// </summary>
    bool ShouldKeepTypedText(string identifier)
    {
        return ParentSession.Package.IsReservedWord(identifier);
    }

    /// <summary>
    /// Picks the text to insert, inserts it, and then either expands a matching snippet or handles
    /// a bracket. It returns false only for a context item whose index is out of range or whose
    /// preferredCommitChar is 0.
    /// </summary>
    public override bool TryCommitItem(IVsTextView includingView, string genericText, int selectedLine, int preferredCommitChar, char ch, out string insertedText)
    {
        char brace = '\0';
        // Tab always commits, even when the caller passed 0.
        if (ch == '\t') preferredCommitChar = 1;

        string name;
        // An extra entry ending in '(' is inserted without it, and the '(' becomes the bracket to
        // type. For example, "new Foo(" inserts "new Foo" and then types '('.
        if (selectedLine >= 0 && selectedLine < extraItems.Length)
        {
            name = extraItems[selectedLine];
            if (name.EndsWith("("))
            {
                name = name.Substring(0, name.Length - 1);

                brace = '(';
            }
            else
                brace = '\0';
        }
        else
        {
            // Tab and Enter always commit the selected item. Any other character commits it only
            // when the typed text is not a reserved word; otherwise the typed text is inserted as
            // it is.
            if ((ch == '\t' || ch == '\r') || !ShouldKeepTypedText(genericText))
            {
                selectedLine -= extraItems.Length;
                if (selectedLine < 0 || selectedLine >= context.Items.Length || preferredCommitChar == 0)
                {
                    insertedText = null;
                    return false;
                }

                var item = context.Items[selectedLine];

                name = context.GetItemName(selectedLine);
                // Functions, function templates and methods get '(' when that setting is on. The
                // else branch is therefore reached only by class templates for '<', and not when
                // the typed character is already '<'.
                if (item.Kind == MemberKind.Function || item.Kind == MemberKind.FunctionTemplate || item.Kind == MemberKind.Method)
                {
                    if (ParentSession.Package.Settings.CodeCompletion.InsertBracketsAfterFunctionCalls)
                        brace = '(';
                }
                else if (Package.Settings.CodeCompletion.AutoInsertTemplateBrackets)
                    if (item.Kind == MemberKind.FunctionTemplate || item.Kind == MemberKind.ClassTemplate)
                        if (ch != '<')
                            brace = '<';
            }
            else name = genericText;
        }
        // The fourth argument is true only when smart insert is on, the commit character is not a
        // space, and no bracket will be typed.
        var coord = InsertSingleItem(includingView, name, smartInsert, smartInsert && ch != ' ' && brace == '\0');

        insertedText = name;

        // Snippets expand only on Tab or Enter. The expansion span covers the name just inserted,
        // ending at the returned offset, so "for" ending at column 12 spans columns 9 to 12.
        if ((ch == '\t' || ch == '\r') && snippets != null)
        {
            Microsoft.VisualStudio.TextManager.Interop.VsExpansion expansion;
            if (snippets.TryGetValue(name, out expansion))
            {
                expansionHost.InsertExpansion(expansion, new Microsoft.VisualStudio.TextManager.Interop.TextSpan()
                { 
                    iStartLine = coord.Line, iEndLine = coord.Line, iStartIndex = coord.CharOffset - name.Length, iEndIndex = coord.CharOffset
                });

                // Unless an extra Tab is required, a Tab is simulated right away. Returning here
                // skips the bracket step.
                if (!ParentSession.Package.Settings.CodeCompletion.RequireExtraTabForSnippets)
                    InvokeCompletionByChar(includingView, '\t');

                return true;
            }
        }

        // Bracket handling errors are logged and do not undo the commit, so the method still
        // returns true.
        try
        {
            // If the bracket already follows, either directly or after one space, only the caret
            // moves past it, so no duplicate is typed. For example, " (x)" after the name moves
            // the caret 2 columns.
            if (brace != '\0')
            {
                IVsTextLines buf;
                Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(includingView.GetBuffer(out buf));
                int lineLength; buf.GetLengthOfLine(coord.Line, out lineLength);

                string rightText;
                Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(buf.GetLineText(coord.Line, coord.CharOffset, coord.Line, lineLength, out rightText));
                if (rightText.Length >= 1 && rightText[0] == brace)
                    includingView.SetCaretPos(coord.Line, coord.CharOffset + 1);
                else if (rightText.Length >= 2 && rightText[1] == brace && rightText[0] == ' ')
                    includingView.SetCaretPos(coord.Line, coord.CharOffset + 2);
                else
                {
                    // The optional space is typed before the bracket.
                    if (ParentSession.Package.Settings.CodeCompletion.InsertSpacesAfterFunctionCalls)
                        InvokeCompletionByChar(includingView, ' ');

                    try
                    {
                        // IsInsertingBrace is set around the simulated keystroke and cleared in
                        // finally, even if typing throws.
                        ParentSession.IsInsertingBrace = true;
                        InvokeCompletionByChar(includingView, brace);
                        ParentSession.OnBraceInserted(brace);
                        int caretLine, caretChar;
                        // For '<', the caret position after '<' is saved, '>' is typed, and the
                        // caret is put back between the two.
                        if (brace == '<' && Microsoft.VisualStudio.ErrorHandler.Succeeded(includingView.GetCaretPos(out caretLine, out caretChar)))
                        {
                            InvokeCompletionByChar(includingView, '>');
                            includingView.SetCaretPos(caretLine, caretChar);
                        }
                    }
                    finally
                    {
                        ParentSession.IsInsertingBrace = false;
                    }
                }
            }
        }
        catch (Exception e) { ParentSession.Log.ReportException(e, "while trying to suggest a function/method call"); }
        return true;
    }

    public override Image GetItemImage(int index)
    {
        if (index < extraItems.Length)
            return null;
        // Type-match icons appear only when the setting is on, and an exact match takes precedence
        // over a partial one.
        if (ParentSession.Package.Settings.CodeCompletion.ShowTypeMatchingIcons)
        {
            var c = context.Items[index - extraItems.Length].Flags;
            if ((c & ItemFlags.ExactTypeMatch) != 0)
                return global::CppLanguageService.Properties.Resources.green6;
            else if ((c & ItemFlags.PartialTypeMatch) != 0)
                return global::CppLanguageService.Properties.Resources.yellow6;
        }

        return null;
    }

    protected override int DefaultGroup
    {
        get
        {
            return 2;
        }
    }

    /// <summary>
    /// Group 0 holds extra entries, exact matches and highlighted items. Group 1 holds partial
    /// matches, and group 2 holds everything else, which is also DefaultGroup.
    /// </summary>
    protected override int GetItemGroup(int index)
    {
        if (index < extraItems.Length)
            return 0;
        var c = context.Items[index - extraItems.Length].Flags;
        if ((c & (ItemFlags.ExactTypeMatch | ItemFlags.Highlighted)) != 0)
            return 0;
        else if ((c & ItemFlags.PartialTypeMatch) != 0)
            return 1;
        return 2;
    }

    public override int DefaultTypeMask
    {
        get
        {
            // The mask is stored in the package settings rather than in this instance.
            return ParentSession.Package.Settings.CodeCompletion.Preferences.DefaultTypeMask;
        }
        set
        {
            ParentSession.Package.Settings.CodeCompletion.Preferences.DefaultTypeMask = value;
        }
    }

    /// <summary>
    /// Constructors map to Class, and function and method declarations count as methods. Any other
    /// kind gives -1 cast to SymbolKind.
    /// </summary>
    internal static SymbolKind MapSymbolKind(CursorKind type)
    {
        switch (type)
        {
            default:
                return (SymbolKind)(-1);
            case CursorKind.Namespace:
                return SymbolKind.Namespace;
            case CursorKind.Macro:
                return SymbolKind.Macro;
            case CursorKind.Class:
            case CursorKind.Constructor:
                return SymbolKind.Class;
            case CursorKind.Function:
            case CursorKind.FunctionDeclaration:
            case CursorKind.FunctionTemplate:
            case CursorKind.Destructor:
            case CursorKind.ConversionFunction:
            case CursorKind.Lambda:
            case CursorKind.Method:
            case CursorKind.VirtualMethod:
            case CursorKind.MethodDeclaration:
            case CursorKind.PureVirtualMethod:
                return SymbolKind.Method;
            case CursorKind.Variable:
            case CursorKind.Field:
            case CursorKind.GlobalVariable:
            case CursorKind.LocalVariable:
            case CursorKind.Parameter:
                return SymbolKind.Variable;
            case CursorKind.Enum:
                return SymbolKind.Enum;
            case CursorKind.EnumConstant:
                return SymbolKind.EnumMember;
            case CursorKind.Struct:
            case CursorKind.Union:
                return SymbolKind.Struct;
        }
    }

    public override bool? ShouldCommitOnChar(string selectionText, int pos, char ch)
    {
        // A digit commits in two cases: the selection starts with a digit, or there is no
        // selection and the typed character is a digit. A non-empty selection starting with
        // anything else defers to the base rule.
        if (!string.IsNullOrEmpty(selectionText))
        {
            if (selectionText[0] >= '0' && selectionText[0] <= '9')
                return true;
        }
        else if (ch >= '0' && ch <= '9')
            return true;

        return base.ShouldCommitOnChar(selectionText, pos, ch);
    }

    /// <summary>
    /// Only for pointer targets: if the character just before the caret is '.', it is replaced with
    /// "-&gt;".
    /// </summary>
    public override void ReplaceDotWithArrow(IVsTextView includingView)
    {
        if (context.Target.Kind == ProjectKind.Pointer)
        {
            try
            {
                int line, pos;
                if (Microsoft.VisualStudio.ErrorHandler.Failed(includingView.GetCaretPos(out line, out pos)) || pos < 1)
                    return;

                string dot;
                if (Microsoft.VisualStudio.ErrorHandler.Failed(includingView.GetTextStream(line, pos - 1, line, pos, out dot)) || dot != ".")
                    return;

                includingView.ReplaceTextOnLine(line, pos - 1, 1, "->", 2);
                // The line grew by one character, so MaxPosition moves by one to keep the
                // completion range aligned.
                MaxPosition++;
            }
            catch { }
        }
    }
}
