/*
 * Supplies three completion lists for the editor's suggestion popup, each answering the base
 * list's per-index queries for text, image, selectability, description and commit.
 * ObjectCompletionList shows arbitrary objects by their ToString text and lets subscribers to its
 * Committed event take over insertion. CodeCompletionList places a short array of synthetic prefix
 * items in front of the code-completion entries, so nearly every index query first checks the
 * prefix range and otherwise subtracts the prefix count before reading an entry.
 * IncludeFileCompletionList gathers files and folders from local or remote include directories
 * and, on commit, rewrites the path component between the include delimiters.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;
using MeldeTia.Tools;

internal partial class ObjectCompletionList : CompletionListBase {
    /// <summary>
    /// Stores the caller's list and a single image kind for every item; the list reference is kept,
    /// so later queries read whatever the list holds at that time.
    /// </summary>
    public ObjectCompletionList(CompletionContext context, int line, int column, List<object> items, CompletionFilterSource imageKind) : base(context, line, column) {
        this.items = items;
        this.imageKind = imageKind;
    }
    public override int ItemCount {
        get {
            return items.Count;
        }
    }
    /// <summary>
    /// Both the item text and the description come from the object's ToString.
    /// </summary>
    public override string GetItemText(int index) {
        return items[index].ToString();
    }
    public override string GetDescription(int index) {
        return items[index].ToString();
    }
    /// <summary>
    /// Every item shares one image: the filter source passed to the constructor, cast to its
    /// integer value.
    /// </summary>
    public override int GetImageIndex(int index) {
        return (int)imageKind;
    }
    public override bool AllowsCommit {
        get {
            return true;
        }
    }
    public override bool IsSelectable(int index) {
        return true;
    }
    public override bool IsEmphasized(int index) {
        return false;
    }
    public override int Priority {
        get {
            return 0;
        }
    }
    protected override int GetSortPriority(int index) {
        return 0;
    }
    /// <summary>
    /// Clears all three tip outputs and returns no description, so items here carry no tooltip
    /// text.
    /// </summary>
    public override string GetDescriptionWithTips(int index, bool detailed, out string tipPrefix, out string tipLink, out EventHandler tipHandler) {
        tipPrefix = tipLink = null;
        tipHandler = null;
        return null;
    }
    protected override bool ShowTooltips {
        get {
            return false;
        }
    }
    /// <summary>
    /// A space commits the current selection; any other character returns null, giving no decision
    /// of its own.
    /// </summary>
    public override bool? GetCommitDecision(string typedText, int index, char commitChar) {
        if (commitChar == ' ') {
            return true;
        }
        return null;
    }
    public event CommitHandler Committed;
    public override bool Commit(IVsTextView view, string typedText, int index, int selectionState, char commitChar, out string committedText) {
        // Tab forces selectionState to 1, so a Tab commit goes ahead even when no item was marked
        // as selected.
        if (commitChar == '\t') {
            selectionState = 1;
        }
        committedText = null;
        // An out-of-range index or a zero selection state refuses the commit and leaves
        // committedText null.
        if (index < 0 || index >= items.Count || selectionState == 0) {
            return false;
        }
        bool handled = false;
        bool typeCommitChar = false;
        // Subscribers see the chosen object first and may set handled and typeCommitChar through
        // the ref arguments.
        if (Committed != null) {
            Committed.Invoke(this, view, typedText, items[index], commitChar, ref handled, ref typeCommitChar);
        }
        // When a subscriber handled the commit, nothing is inserted and the commit character is
        // typed only if typeCommitChar was also set; committedText then stays null even though the
        // commit reports success.
        if (handled) {
            if (typeCommitChar) {
                base.TypeChar(view, commitChar);
            }
        } else {
            // Without a handler, the object's ToString text is inserted and also reported as the
            // committed text.
            InsertText(view, items[index].ToString(), false, false);
            committedText = items[index].ToString();
        }
        return true;
    }
    internal void CommitWithTab(IVsTextView view) {
        base.TypeChar(view, '\t');
    }
}

internal partial class CodeCompletionList : CompletionListBase {
    /// <summary>
    /// Looks the attribute up by the enum's integer value; values outside the cached table give
    /// null instead of throwing.
    /// </summary>
    private static KindAttribute GetKindAttribute(SuggestionKind kind) {
        int index = (int)kind;
        if (index < 0 || index >= kindAttributes.Length) {
            return null;
        }
        return kindAttributes[index];
    }
    /// <summary>
    /// Builds an 11-slot table indexed by SuggestionKind value, filled by reflection from the
    /// KindAttribute on each public static enum field. Fields without the attribute leave their
    /// slot null, and values of 11 or more are skipped, so GetKindAttribute returns null for them.
    /// </summary>
    private static KindAttribute[] LoadKindAttributes() {
        KindAttribute[] result = new KindAttribute[11];
        foreach (FieldInfo field in typeof(SuggestionKind).GetFields(BindingFlags.Static | BindingFlags.Public)) {
            SuggestionKind kind = (SuggestionKind)field.GetValue(null);
            object[] attributes = field.GetCustomAttributes(typeof(KindAttribute), false);
            if (attributes != null && attributes.Length >= 1 && attributes[0] is KindAttribute) {
                int index = (int)kind;
                if (index < result.Length) {
                    result[index] = attributes[0] as KindAttribute;
                }
            }
        }
        return result;
    }
    /// <summary>
    /// Items sort by suggestion kind value: prefix items by the Suggestion kind, entries by the
    /// kind mapped from their cursor kind.
    /// </summary>
    protected override int GetSortPriority(int index) {
        return (int)GetSuggestionKind(index);
    }
    /// <summary>
    /// Takes an index into the full list, prefix items included. Indexes below the prefix count are
    /// Suggestion; the rest map from the entry's cursor kind, with functions and C++ methods
    /// merged, both template kinds merged, and any unlisted cursor kind falling back to Variable.
    /// </summary>
    private SuggestionKind GetSuggestionKind(int index) {
        if (index < prefixes.Length) {
            return SuggestionKind.Suggestion;
        }
        switch (context.Entries[index - prefixes.Length].Kind) {
        case CursorKind.FieldDecl:
            return SuggestionKind.Field;
        case CursorKind.ClassDecl:
            return SuggestionKind.Class;
        case CursorKind.FunctionDecl:
        case CursorKind.CXXMethod:
            return SuggestionKind.Function;
        case CursorKind.MacroDefinition:
            return SuggestionKind.Macro;
        case CursorKind.Keyword:
            return SuggestionKind.Keyword;
        case CursorKind.VarDecl:
            return SuggestionKind.Variable;
        case CursorKind.TypedefDecl:
            return SuggestionKind.Typedef;
        case CursorKind.EnumDecl:
            return SuggestionKind.Enum;
        case CursorKind.EnumConstantDecl:
            return SuggestionKind.EnumConstant;
        case CursorKind.FunctionTemplate:
        case CursorKind.ClassTemplate:
            return SuggestionKind.Template;
        default:
            return SuggestionKind.Variable;
        }
    }
    internal CompletionContext Owner {
        get {
            return completionContext;
        }
    }
    public CodeCompletionList(CompletionContext owner, CompletionList list, int line, int column, CompletionTrigger trigger, DateTime timestamp, Dictionary<string, VsExpansion> expansions, CompletionRequest snippetInserter, bool isSnippetMode) : base(owner, line, column) {
        context = list;
        triggerKind = trigger;
        // Prefixes start empty and the trigger switch below sets at most one string.
        prefixes = new string[0];
        this.expansions = expansions;
        this.snippetInserter = snippetInserter;
        this.isSnippetMode = isSnippetMode;
        this.timestamp = timestamp;
        // The legacy workaround runs only when legacy results exist and the host reports a version
        // below 10.
        if (context.LegacyResults != null && owner.LanguageService.VSVersion < 10) {
            ApplyLegacyWorkaround();
        }
        ExpansionState state = list.State;
        // Read once here; it later decides both which accessibility flag IsSelectable tests and,
        // together with the user setting, FiltersUnderscores.
        underscoreFiltering = state.UsesUnderscoreFiltering();
        // Each trigger may add one synthetic item ahead of the entries, built from the expected
        // type or value; a trailing '(' marks it for bracket handling in Commit. Example:
        // Assignment with ExpectedType "Foo" yields "Foo(", shown as "Foo". Unlisted triggers, or
        // empty expected values, add no prefix.
        switch (trigger) {
        case CompletionTrigger.Assignment:
            if (!string.IsNullOrEmpty(list.State.ExpectedType)) {
                prefixes = new string[] { list.State.ExpectedType + "(" };
            }
            break;
        case CompletionTrigger.NewExpression:
            // NewExpression prefers the expected type, giving "new T(", and uses the expected
            // value plus "(" only when no type is known.
            if (!string.IsNullOrEmpty(list.State.ExpectedType)) {
                prefixes = new string[] { "new " + list.State.ExpectedType + "(" };
            } else if (!string.IsNullOrEmpty(list.State.ExpectedValue)) {
                prefixes = new string[] { list.State.ExpectedValue + "(" };
            }
            break;
        case CompletionTrigger.PreprocessorCondition:
            // Preprocessor conditions always offer "defined", with no bracket to insert.
            prefixes = new string[] { "defined" };
            break;
        case CompletionTrigger.Argument:
            // Argument completion offers the expected value with no trailing '(', so no bracket is
            // added when it is committed.
            if (!string.IsNullOrEmpty(list.State.ExpectedValue)) {
                prefixes = new string[] { list.State.ExpectedValue };
            }
            break;
        }
    }
    public override int ItemCount {
        get {
            // Prefix items occupy indexes 0 to prefixes.Length - 1 and entries follow, so entry i
            // appears at index i + prefixes.Length.
            return context.GetEntryCount() + prefixes.Length;
        }
    }
    public override string GetDescriptionWithTips(int index, bool detailed, out string tipPrefix, out string tipLink, out EventHandler tipHandler) {
        tipPrefix = null;
        tipLink = null;
        tipHandler = null;
        // No tips at all when declaration tips are disabled, and prefix items never have a
        // description.
        if (!completionContext.LanguageService.Settings.CodeCompletion.EnableDeclarationTips) {
            return null;
        }
        if (index < prefixes.Length) {
            return null;
        }
        index -= prefixes.Length;
        string name = context.GetEntryName(index);
        VsExpansion expansion;
        // A name that has a snippet expansion shows the snippet description instead, with no
        // declaration link.
        if (expansions != null && expansions.TryGetValue(name, out expansion)) {
            return completionContext.LanguageService.BuildSnippetDescription(expansion);
        }
        using (completionContext.Log.BeginOperation("Building declaration description for {0}", new object[] { name })) {
            // The flag tells the builder whether completion came from a new-expression; editOffset
            // is the offset kept in step with typed text by OnTextEdited.
            string description = completionContext.BuildDeclarationDescription(line, editOffset, triggerKind == CompletionTrigger.NewExpression, context, index, detailed, out var declaration);
            // Verbose logging records only sizes: character count and the number of '\n'-separated
            // lines, e.g. "a\nb" logs 3 characters, 2 lines.
            if (completionContext.Log.IsVerbose) {
                if (string.IsNullOrEmpty(description)) {
                    completionContext.Log.WriteLine("Description for {0}: empty", new object[] { name });
                } else {
                    completionContext.Log.WriteLine("Description for {0}: {1} characters, {2} lines", new object[] { name, description.Length, description.Split('\n').Length });
                }
            }
            // With structured-comment parsing on, the parsed comment replaces the description only
            // when the parse returns non-null.
            if (completionContext.LanguageService.Settings.CodeCompletion.ParseStructuredCommentsInTooltips) {
                description = DeclarationFormatter.ParseStructuredComment(declaration) ?? description;
            }
            // The tip link shows the declaration's location, and clicking it opens the
            // declaration's file at its line and column.
            tipPrefix = "Declared: ";
            tipLink = DeclarationFormatter.FormatLocation(declaration);
            tipHandler = (sender, args) => completionContext.LanguageService.OpenLocation(declaration.FilePath, declaration.Line, declaration.Column);
            return description;
        }
    }
    public override int GetImageIndex(int index) {
        // Prefix items show the bulb image, mapped through the language service.
        if (index < prefixes.Length) {
            return completionContext.LanguageService.MapCustomImageIndex(CppLanguageService.CppLanguageServiceObject.CustomImageIndex.Bulb);
        }
        index -= prefixes.Length;
        // Snippet entries use the snippet image regardless of access or kind.
        if ((context.Entries[index].Flags & EntryFlags.Snippet) == EntryFlags.Snippet) {
            return completionContext.LanguageService.MapCustomImageIndex(CppLanguageService.CppLanguageServiceObject.CustomImageIndex.Snippet);
        }
        GlyphAccess access;
        // Access levels other than private and protected, including unknown ones, are shown as
        // public.
        switch (context.Entries[index].Access) {
        case AccessLevel.Private:
            access = GlyphAccess.Private;
            break;
        case AccessLevel.Protected:
            access = GlyphAccess.Protected;
            break;
        case AccessLevel.Public:
        default:
            access = GlyphAccess.Public;
            break;
        }
        // GetSuggestionKind expects a full-list index, so the prefix count is added back.
        SuggestionKind kind = GetSuggestionKind(index + prefixes.Length);
        // Images form a grid of six per group: group times 6 plus the access offset. If a group's
        // value were 3 and the access value 2, the index would be 20. A kind with no attribute
        // uses the Variable group.
        CompletionFilterSource group = CompletionFilterSource.Variable;
        KindAttribute attribute = GetKindAttribute(kind);
        if (attribute != null) {
            group = attribute.Group;
        }
        return (int)group * 6 + (int)access;
    }
    /// <summary>
    /// Reports the group's first glyph (group times 6, access offset 0), display name and access
    /// key for a kind value; an unknown kind yields -1, null and '\0'.
    /// </summary>
    public static void GetKindInfo(int kind, out int imageIndex, out string name, out char accessKey) {
        KindAttribute attribute = GetKindAttribute((SuggestionKind)kind);
        if (attribute == null) {
            imageIndex = -1;
            name = null;
            accessKey = '\0';
            return;
        }
        imageIndex = (int)attribute.Group * 6;
        name = attribute.DisplayName;
        accessKey = attribute.AccessKey;
    }
    public override string GetItemText(int index) {
        // Index -1 means no item and gives empty text.
        if (index == -1) {
            return "";
        }
        if (index < prefixes.Length) {
            // TrimEnd strips trailing '(' so the bracket marker is never shown, e.g. "new Foo("
            // displays as "new Foo".
            return prefixes[index].TrimEnd('(');
        }
        index -= prefixes.Length;
        return context.GetEntryName(index);
    }
    /// <summary>
    /// Counts leading underscores straight from the shared name buffer, starting at the entry's
    /// offset and stopping at its name length, without building the name string; prefix items use
    /// the base count.
    /// </summary>
    protected override int CountLeadingUnderscores(int index) {
        if (index < prefixes.Length) {
            return base.CountLeadingUnderscores(index);
        }
        CompletionEntry entry = context.Entries[index - prefixes.Length];
        int count = 0;
        while (count < entry.NameLength && context.NameBuffer[entry.NameOffset + count] == '_') {
            count++;
        }
        return count;
    }
    public override string GetDescription(int index) {
        return GetItemText(index);
    }
    /// <summary>
    /// Entries rank by name length, so shorter names get smaller ranks; prefix items use the base
    /// rank.
    /// </summary>
    public override int GetItemRank(int index) {
        if (index < prefixes.Length) {
            return base.GetItemRank(index);
        }
        return context.Entries[index - prefixes.Length].NameLength;
    }
    /// <summary>
    /// Prefix items and hidden entries are never selectable. With underscore filtering on, an entry
    /// is selectable unless flagged Inaccessible; with it off it must carry Accessible, so an entry
    /// with neither flag is selectable only in the first case.
    /// </summary>
    public override bool IsSelectable(int index) {
        if (index < prefixes.Length) {
            return false;
        }
        index -= prefixes.Length;
        if ((context.Entries[index].Flags & EntryFlags.Hidden) != 0) {
            return false;
        }
        if (underscoreFiltering) {
            return (context.Entries[index].Flags & EntryFlags.Inaccessible) == 0;
        }
        return (context.Entries[index].Flags & EntryFlags.Accessible) != 0;
    }
    /// <summary>
    /// Emphasis comes from either Preferred priority or the Emphasized flag; prefix items are never
    /// emphasized.
    /// </summary>
    public override bool IsEmphasized(int index) {
        if (index < prefixes.Length) {
            return false;
        }
        index -= prefixes.Length;
        return context.Entries[index].Priority == EntryPriority.Preferred || (context.Entries[index].Flags & EntryFlags.Emphasized) != 0;
    }
    /// <summary>
    /// Sets bit n for each sort priority n present among the entries, where the priority is the
    /// SuggestionKind value, and sets bit 0 whenever prefix items exist. Example: entries of kinds
    /// valued 2 and 5 with no prefixes give 36.
    /// </summary>
    public int ComputeFilterMask() {
        int mask = 0;
        for (int i = 0; i < context.Entries.Length; i++) {
            mask |= 1 << GetSortPriority(i + prefixes.Length);
        }
        if (prefixes.Length != 0) {
            mask |= 1;
        }
        return mask;
    }
    protected override bool FiltersUnderscores {
        get {
            // Underscore filtering applies only when the expansion state uses it and the user
            // setting also enables it.
            return underscoreFiltering && completionContext.LanguageService.Settings.CodeCompletion.EnableUnderscoreFiltering;
        }
    }
    public override bool AllowsCommit {
        get {
            // Commit is allowed only when the effective suggestion list GUI is the custom one.
            return completionContext.LanguageService.EffectiveSuggestionListGUI == CppLanguageService.CppLanguageServiceSettings.SuggestionListGUIType.Custom;
        }
    }
    public override int MaxVisibleItems {
        get {
            return 11;
        }
    }
    private bool IsKeyword(string word) {
        return completionContext.LanguageService.IsKeyword(word);
    }
    public override bool Commit(IVsTextView view, string typedText, int index, int selectionState, char commitChar, out string committedText) {
        // bracket holds the opening character to add after the inserted text; '\0' means none.
        char bracket = '\0';
        // Tab forces selectionState to 1 so a Tab commit proceeds without a selection mark.
        if (commitChar == '\t') {
            selectionState = 1;
        }
        string text;
        // A prefix item inserts its text without the trailing '(', which moves into bracket so the
        // bracket step below can either type it or step over one already present.
        if (index >= 0 && index < prefixes.Length) {
            text = prefixes[index];
            if (text.EndsWith("(")) {
                text = text.Substring(0, text.Length - 1);
                bracket = '(';
            } else {
                bracket = '\0';
            }
        } else if (commitChar != '\t' && commitChar != '\r' && IsKeyword(typedText)) {
            text = typedText;
        } else if (commitChar == ':' && IsLineEmptyBeforeCaret(view) == true) {
            text = typedText;
        } else {
            // Only this branch reads an entry, so it converts to an entry index and refuses the
            // commit on an out-of-range index or zero selection state.
            index -= prefixes.Length;
            if (index < 0 || index >= context.Entries.Length || selectionState == 0) {
                committedText = null;
                return false;
            }
            CompletionEntry entry = context.Entries[index];
            text = context.GetEntryName(index);
            // Function-like entries get '(' when the setting asks for it. FunctionTemplate is
            // already caught here, so only ClassTemplate entries reach the template-bracket check,
            // which adds '<' unless '<' is the commit character.
            if (entry.Kind == CursorKind.FunctionDecl || entry.Kind == CursorKind.FunctionTemplate || entry.Kind == CursorKind.CXXMethod) {
                if (completionContext.LanguageService.Settings.CodeCompletion.InsertBracketsAfterFunctionCalls) {
                    bracket = '(';
                }
            } else if (LanguageService.Settings.CodeCompletion.AutoInsertTemplateBrackets) {
                if (entry.Kind == CursorKind.FunctionTemplate || entry.Kind == CursorKind.ClassTemplate) {
                    if (commitChar != '<') {
                        bracket = '<';
                    }
                }
            }
            // An entry matched as a C function is committed by rewriting the matched text into a
            // call rather than by plain insertion; an invalid match throws.
            if ((entry.Flags & EntryFlags.MatchedCFunction) != 0) {
                if (!context.FunctionMatch.IsValid()) {
                    throw new Exception("Unable to commit matched C function");
                }
                committedText = null;
                CommitMatchedFunction(view, line, context.FunctionMatch.Column, context.FunctionMatch.Length, text, entry.Flags);
                return true;
            }
        }
        // Completion runs as a snippet only in snippet mode, with no bracket pending and a commit
        // character of '\0', Tab or '\n'.
        bool completeAsSnippet = isSnippetMode && (commitChar == '\0' || commitChar == '\t' || commitChar == '\n') && bracket == '\0';
        // end is the position just after the inserted text; the snippet span and bracket checks
        // below are measured from it.
        ZalmeZa.SourceCoordinates end = InsertText(view, text, isSnippetMode, completeAsSnippet);
        committedText = text;
        // On Tab or Enter, a name with a snippet expansion is expanded over the span just
        // inserted, from end minus the text length to end. An extra Tab follows unless the setting
        // requires the user to press it, and this path returns before any bracket is added.
        if ((commitChar == '\t' || commitChar == '\r') && expansions != null) {
            VsExpansion expansion;
            if (expansions.TryGetValue(text, out expansion)) {
                snippetInserter.InsertExpansion(expansion, new TextSpan { iStartLine = end.Line, iEndLine = end.Line, iStartIndex = end.CharOffset - text.Length, iEndIndex = end.CharOffset });
                if (!completionContext.LanguageService.Settings.CodeCompletion.RequireExtraTabForSnippets) {
                    TypeChar(view, '\t');
                }
                return true;
            }
        }
        // Failures while adding the bracket are logged, not thrown; the text is already inserted
        // and the commit still returns true.
        try {
            if (bracket != '\0') {
                IVsTextLines buffer;
                ErrorHandler.ThrowOnFailure(view.GetBuffer(out buffer));
                int lineLength;
                buffer.GetLengthOfLine(end.Line, out lineLength);
                string rest;
                ErrorHandler.ThrowOnFailure(buffer.GetLineText(end.Line, end.CharOffset, end.Line, lineLength, out rest));
                // If the bracket already follows the insertion, or follows after one space, the
                // caret just steps past it. Example: for "foo (" the caret moves 2 columns.
                if (rest.Length >= 1 && rest[0] == bracket) {
                    view.SetCaretPos(end.Line, end.CharOffset + 1);
                } else if (rest.Length >= 2 && rest[0] == ' ' && rest[1] == bracket) {
                    view.SetCaretPos(end.Line, end.CharOffset + 2);
                } else {
                    // Otherwise an optional space is typed, then the bracket. IsInsertingBracket
                    // is set for the duration and reset in finally even if typing throws.
                    if (completionContext.LanguageService.Settings.CodeCompletion.InsertSpacesAfterFunctionCalls) {
                        TypeChar(view, ' ');
                    }
                    try {
                        completionContext.IsInsertingBracket = true;
                        TypeChar(view, bracket);
                        completionContext.OnCharInserted(bracket);
                        int caretLine, caretColumn;
                        // For '<', the caret position after '<' is saved, '>' is typed and the
                        // caret restored, leaving it between the pair.
                        if (bracket == '<' && ErrorHandler.Succeeded(view.GetCaretPos(out caretLine, out caretColumn))) {
                            TypeChar(view, '>');
                            view.SetCaretPos(caretLine, caretColumn);
                        }
                    } finally {
                        completionContext.IsInsertingBracket = false;
                    }
                }
            }
        } catch (Exception ex) {
            completionContext.Log.ReportException(ex, "while trying to suggest a function/method call");
        }
        return true;
    }
    /// <summary>
    /// Rewrites the word at the caret into a call of the chosen function with the matched text as
    /// first argument. The word span must lie on lineNumber and reach at least column + length,
    /// otherwise it throws. Example: name "f", matched text "p" with SingleArgument gives "f(p)"
    /// and the caret after ')'; without it, "f(p, )" with the caret before ')'. PassByAddress makes
    /// the argument "&amp;p".
    /// </summary>
    private void CommitMatchedFunction(IVsTextView view, int lineNumber, int column, int length, string name, EntryFlags flags) {
        TextSpan span = GetWordSpan(view, -1, -1);
        if (span.iEndLine != span.iStartLine || span.iEndLine != lineNumber) {
            throw new Exception(string.Format("Unexpected multi-line span ({0}..{1}/{2})", span.iStartLine, span.iEndLine, lineNumber));
        }
        if (span.iEndIndex < column + length) {
            throw new Exception(string.Format("Unexpected word span ({0}..{1}/{2} +{3})", span.iStartIndex, span.iEndIndex, column, length));
        }
        string lineText;
        ErrorHandler.ThrowOnFailure(view.GetTextStream(lineNumber, column, lineNumber, span.iEndIndex, out lineText));
        // Only the first length characters form the argument, but everything from column to the
        // span end is replaced.
        string argument = lineText.Substring(0, length);
        if ((flags & EntryFlags.PassByAddress) != 0) {
            argument = "&" + argument;
        }
        string suffix = "";
        string replacement = name + "(" + argument;
        if ((flags & EntryFlags.SingleArgument) == 0) {
            replacement += ", ";
            suffix = ")";
        } else {
            replacement += ")";
        }
        replacement += suffix;
        ErrorHandler.ThrowOnFailure(view.ReplaceTextOnLine(lineNumber, column, span.iEndIndex - column, replacement, replacement.Length));
        view.SetCaretPos(lineNumber, column + replacement.Length - suffix.Length);
    }
    /// <summary>
    /// Reads the line from column 0 up to editOffset and returns true when it is blank after
    /// trimming; a failed read, an exception and non-blank text all give null.
    /// </summary>
    private bool? IsLineEmptyBeforeCaret(IVsTextView view) {
        try {
            string text;
            if (ErrorHandler.Succeeded(view.GetTextStream(line, 0, line, editOffset, out text)) && text.Trim() == "") {
                return true;
            }
        } catch {
        }
        return null;
    }
    public override System.Drawing.Image GetTypeIcon(int index) {
        // Type-matching icons appear only for entries and only with the setting on; an exact match
        // wins over a partial one, and anything else has no icon.
        if (index < prefixes.Length) {
            return null;
        }
        if (completionContext.LanguageService.Settings.CodeCompletion.ShowTypeMatchingIcons) {
            EntryFlags flags = context.Entries[index - prefixes.Length].Flags;
            if ((flags & EntryFlags.ExactTypeMatch) != 0) {
                return VisualGDBLanguageServices.Resources.green6;
            }
            if ((flags & EntryFlags.PartialTypeMatch) != 0) {
                return VisualGDBLanguageServices.Resources.yellow6;
            }
        }
        return null;
    }
    protected override int SuggestionDepth {
        get {
            return 2;
        }
    }
    /// <summary>
    /// Prefix items, exact type matches and hidden entries fall in category 0, partial matches in
    /// 1, and the rest in 2.
    /// </summary>
    protected override int GetTypeCategory(int index) {
        if (index < prefixes.Length) {
            return 0;
        }
        EntryFlags flags = context.Entries[index - prefixes.Length].Flags;
        if ((flags & (EntryFlags.ExactTypeMatch | EntryFlags.Hidden)) != 0) {
            return 0;
        }
        if ((flags & EntryFlags.PartialTypeMatch) != 0) {
            return 1;
        }
        return 2;
    }
    /// <summary>
    /// The mask lives on the language service rather than the list, so a new list sees the value
    /// set through an earlier one.
    /// </summary>
    public override int SuggestionTypeMask {
        get {
            return completionContext.LanguageService.SuggestionTypeMask;
        }
        set {
            completionContext.LanguageService.SuggestionTypeMask = value;
        }
    }
    /// <summary>
    /// Maps a declaration kind to a filter group. Several kinds share a group, for example Enum and
    /// Namespace fall in Member and Destructor in Variable; unlisted kinds return -1 cast to the
    /// enum.
    /// </summary>
    internal static CompletionFilterSource MapCategory(DeclarationKind kind) {
        switch (kind) {
        case DeclarationKind.Struct:
            return CompletionFilterSource.Struct;
        case DeclarationKind.Union:
        case DeclarationKind.ConversionFunction:
            return CompletionFilterSource.Union;
        case DeclarationKind.Unexposed:
        case DeclarationKind.Class:
            return CompletionFilterSource.Class;
        case DeclarationKind.Enum:
        case DeclarationKind.Field:
        case DeclarationKind.Variable:
        case DeclarationKind.Parameter:
        case DeclarationKind.ObjCProperty:
        case DeclarationKind.ObjCClassMethod:
        case DeclarationKind.Typedef:
        case DeclarationKind.Method:
        case DeclarationKind.Namespace:
        case DeclarationKind.Constructor:
            return CompletionFilterSource.Member;
        case DeclarationKind.EnumConstant:
        case DeclarationKind.ObjCCategory:
        case DeclarationKind.ObjCProtocol:
        case DeclarationKind.ObjCInstanceMethod:
        case DeclarationKind.ObjCCategoryImpl:
        case DeclarationKind.Destructor:
        case DeclarationKind.TemplateTypeParameter:
        case DeclarationKind.NonTypeTemplateParameter:
            return CompletionFilterSource.Variable;
        case DeclarationKind.Function:
            return CompletionFilterSource.Function;
        case DeclarationKind.ObjCInterface:
            return CompletionFilterSource.Interface;
        case DeclarationKind.ObjCIvar:
        case DeclarationKind.ObjCImplementation:
        case DeclarationKind.TemplateTemplateParameter:
        case DeclarationKind.FunctionTemplate:
        case DeclarationKind.ClassTemplate:
            return CompletionFilterSource.Template;
        default:
            return (CompletionFilterSource)(-1);
        }
    }
    public override bool? GetCommitDecision(string typedText, int index, char commitChar) {
        // Typed text starting with a digit commits at once; with nothing typed, a digit commit
        // character also commits. Other cases use the base decision.
        if (!string.IsNullOrEmpty(typedText) && typedText[0] >= '0' && typedText[0] <= '9') {
            return true;
        }
        if (string.IsNullOrEmpty(typedText) && commitChar >= '0' && commitChar <= '9') {
            return true;
        }
        return base.GetCommitDecision(typedText, index, commitChar);
    }
    public override AccessTokens GetMemberAccessTokens() {
        // Member-access expansions report '.' and '->' as access tokens; other kinds use the base
        // tokens.
        if (context.State.Kind == ExpansionKind.MemberAccess) {
            return new AccessTokens { Primary = ".", Secondary = "->" };
        }
        return base.GetMemberAccessTokens();
    }
    /// <summary>
    /// Shifts editOffset by the net length change, e.g. replacing "ab" with "abcd" moves it by 2,
    /// so later reads up to editOffset stay aligned with the line.
    /// </summary>
    public override void OnTextEdited(string oldText, string newText) {
        base.OnTextEdited(oldText, newText);
        editOffset += newText.Length - oldText.Length;
    }
    /// <summary>
    /// The attribute table is built once, before any instance is created or static member used.
    /// </summary>
    static CodeCompletionList() {
        kindAttributes = LoadKindAttributes();
    }
    private partial class KindAttribute : Attribute {
        /// <summary>
        /// Holds the display name, filter group and access key read by GetKindInfo and
        /// GetImageIndex.
        /// </summary>
        public KindAttribute(string displayName, CompletionFilterSource group, char accessKey) {
            DisplayName = displayName;
            Group = group;
            AccessKey = accessKey;
        }
    }
}

internal partial class IncludeFileCompletionList : CompletionListBase {
    /// <summary>
    /// Collects completion items in two passes: pass 0 over the include directories and pass 1 over
    /// currentDirectory, with pass-1 items marked IsLocal. The first occurrence of a relative name
    /// wins, so a name found in an include directory hides the same name in the current directory.
    /// The list is re-sorted case-insensitively by relative path after each pass.
    /// </summary>
    public static List<IncludeItem> CreateItems(RemoteDirectoryProvider remoteProvider, string[] includeDirectories, string subdirectory, CppLanguageService.CppLanguageServiceObject service, string currentDirectory) {
        List<IncludeItem> result = new List<IncludeItem>();
        // Directories are de-duplicated case-insensitively by full path, while relative names in
        // seenNames compare case-sensitively; a seenNames value is true for a folder and false for
        // a file.
        Dictionary<string, bool> visitedDirectories = new Dictionary<string, bool>(StringComparer.InvariantCultureIgnoreCase);
        Dictionary<string, bool> seenNames = new Dictionary<string, bool>();
        HashSet<string> excludedExtensions = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
        // The setting is a ';'-separated list, each entry normalised to one leading '.', so "h"
        // and "..h" both become ".h"; an empty or null setting adds "." alone.
        foreach (string excluded in (service.Settings.CodeCompletion.ExcludedExtensionsForIncludeFileCompletion ?? "").Split(';')) {
            excludedExtensions.Add("." + excluded.TrimStart('.'));
        }
        // The first remote include directory, if any, is kept for resolving subdirectories that
        // start with '/'.
        string remoteDirectory = includeDirectories != null ? includeDirectories.FirstOrDefault(PathHelper.IsRemotePath) : null;
        for (int pass = 0; pass < 2; pass++) {
            string[] directories = pass == 0 ? includeDirectories : new string[] { currentDirectory };
            if (remoteDirectory != null) {
                if (subdirectory?.StartsWith("/") ?? false) {
                    int separator = remoteDirectory.IndexOf("://");
                    if (separator == -1) {
                        continue;
                    }
                    separator = remoteDirectory.IndexOf('/', separator + 3);
                    if (separator == -1) {
                        continue;
                    }
                    directories = new string[] { remoteDirectory.Substring(0, separator) };
                }
            }
            // A null include list skips pass 0 only.
            if (directories == null) {
                continue;
            }
            // The subdirectory is joined with Path.Combine for local paths and with '/' for remote
            // or empty ones.
            if (!string.IsNullOrEmpty(subdirectory)) {
                directories = directories.Select(dir => {
                    if (!string.IsNullOrEmpty(dir) && !PathHelper.IsRemotePath(dir)) {
                        return Path.Combine(dir, subdirectory);
                    }
                    return dir + "/" + subdirectory;
                }).ToArray();
            }
            Dictionary<string, RemoteDirectoryListing> listings = null;
            // Remote directories are listed in one batch per pass and indexed by listing path;
            // without a provider there are no listings and remote directories are skipped below.
            if (remoteProvider != null) {
                listings = MeldeTia.Tools.DataExtensions.ToOverridingDictionary<string, RemoteDirectoryListing>(remoteProvider.ListDirectories(directories.Where(PathHelper.IsRemotePath).ToArray()), listing => listing.Path, null);
            }
            foreach (string directory in directories) {
                if (string.IsNullOrEmpty(directory)) {
                    continue;
                }
                try {
                    // Each directory is searched at most once across both passes; a path whose
                    // full form cannot be resolved is still searched, because the exception only
                    // skips the visited check.
                    string fullPath = directory;
                    if (!PathHelper.IsRemotePath(directory)) {
                        fullPath = Path.GetFullPath(directory);
                    }
                    if (visitedDirectories.ContainsKey(fullPath)) {
                        continue;
                    }
                    visitedDirectories[fullPath] = true;
                } catch {
                }
                try {
                    string[] files, subdirectories;
                    if (PathHelper.IsRemotePath(directory)) {
                        // Remote entries become full paths by joining with '/'; entries without a
                        // name are dropped and a directory missing from the listings is skipped.
                        RemoteEntry[] entries = listings != null ? MeldeTia.Tools.DataExtensions.GetOrDefault<string, RemoteDirectoryListing>(listings, directory).Entries : null;
                        if (entries == null) {
                            continue;
                        }
                        files = entries.Where(entry => !entry.IsDirectory() && entry.Name != null).Select(entry => directory + "/" + entry.Name).ToArray();
                        subdirectories = entries.Where(entry => entry.IsDirectory() && entry.Name != null).Select(entry => directory + "/" + entry.Name).ToArray();
                    } else {
                        if (!Directory.Exists(directory)) {
                            continue;
                        }
                        files = Directory.GetFiles(directory);
                        subdirectories = Directory.GetDirectories(directory);
                    }
                    // A file is kept when it has no extension or one the service supports, and the
                    // extension is not excluded.
                    foreach (string file in files) {
                        string extension = Path.GetExtension(file);
                        if (extension == "" || service.IsSupportedFileExtension(extension)) {
                            if (!excludedExtensions.Contains(extension)) {
                                // directory already ends with the subdirectory, so this is the
                                // bare entry name, e.g. "inc/sys/a.h" searched in "inc/sys" gives
                                // "a.h".
                                string relativePath = file.Substring(directory.Length).TrimStart('\\', '/');
                                if (!seenNames.ContainsKey(relativePath)) {
                                    seenNames[relativePath] = false;
                                    result.Add(new IncludeItem { FullPath = file, RelativePath = relativePath, IsLocal = pass == 1 });
                                }
                            }
                        }
                    }
                    // Folders are filtered only by the excluded extensions, so a folder whose name
                    // ends in an excluded extension is left out.
                    foreach (string folder in subdirectories) {
                        string relativePath = folder.Substring(directory.Length).TrimStart('\\', '/');
                        string extension = Path.GetExtension(folder);
                        if (!excludedExtensions.Contains(extension) && !seenNames.ContainsKey(relativePath)) {
                            seenNames[relativePath] = true;
                            result.Add(new IncludeItem { FullPath = folder, RelativePath = relativePath, IsFolder = true, IsLocal = pass == 1 });
                        }
                    }
                } catch {
                }
            }
            result.Sort(IncludeItem.CompareByName);
        }
        return result;
    }
    /// <summary>
    /// showHidden chooses the closing delimiter typed after a file on commit, and invertFilter
    /// switches IsSelectable from excluding local items to excluding packages.
    /// </summary>
    public IncludeFileCompletionList(CompletionContext owner, List<IncludeItem> items, bool showHidden, int line, int column, bool invertFilter) : base(owner, line, column) {
        this.owner = owner;
        this.items = items;
        this.showHidden = showHidden;
        this.invertFilter = invertFilter;
    }
    public override int ItemCount {
        get {
            return items.Count;
        }
    }
    public override string GetItemText(int index) {
        if (index < 0 || index >= items.Count) {
            return null;
        }
        return items[index].RelativePath;
    }
    public override string GetDescription(int index) {
        if (index < 0 || index >= items.Count) {
            return null;
        }
        return items[index].RelativePath;
    }
    public override int GetImageIndex(int index) {
        if (index < 0 || index >= items.Count) {
            return -1;
        }
        bool isFolder = items[index].IsFolder;
        CppLanguageService.CppLanguageServiceObject.CustomImageIndex image;
        // Packages take precedence over folders when choosing the image; out-of-range indexes give
        // -1.
        if (items[index].IsPackage) {
            image = CppLanguageService.CppLanguageServiceObject.CustomImageIndex.Package;
        } else if (isFolder) {
            image = CppLanguageService.CppLanguageServiceObject.CustomImageIndex.Folder;
        } else {
            image = CppLanguageService.CppLanguageServiceObject.CustomImageIndex.File;
        }
        return completionContext.LanguageService.MapCustomImageIndex(image);
    }
    public override bool AllowsCommit {
        get {
            return true;
        }
    }
    public override bool IsSelectable(int index) {
        // Indexes outside the list count as selectable. Normally current-directory items are
        // unselectable; with invertFilter, package items are unselectable and local ones become
        // selectable.
        if (index < 0 || index >= items.Count) {
            return true;
        }
        if (invertFilter) {
            return !items[index].IsPackage;
        }
        return !items[index].IsLocal;
    }
    public override bool IsEmphasized(int index) {
        return false;
    }
    public override int Priority {
        get {
            return 0;
        }
    }
    protected override int GetSortPriority(int index) {
        return 0;
    }
    public override string GetDescriptionWithTips(int index, bool detailed, out string tipPrefix, out string tipLink, out EventHandler tipHandler) {
        // Out-of-range indexes return empty text with no tip fields set.
        if (index < 0 || index >= items.Count) {
            tipPrefix = tipLink = null;
            tipHandler = null;
            return "";
        }
        tipPrefix = "";
        tipLink = null;
        tipHandler = null;
        string path = items[index].FullPath;
        string description = path + "\r\n";
        // Remote paths get only their path line. Local folders add their direct file count and a
        // link that starts the folder path as a process; local files add the last write time and a
        // link that opens the file in the editor. A failure reading either value just leaves that
        // line out.
        if (!PathHelper.IsRemotePath(path)) {
            if (items[index].IsFolder) {
                try {
                    if (path != null) {
                        description = description + "Contains: " + Directory.GetFiles(path).Length.ToString() + " files\r\n";
                    }
                } catch {
                }
                tipPrefix = "";
                tipLink = "Open in Explorer";
                tipHandler = (sender, args) => Process.Start(path);
            } else {
                try {
                    DateTime modified = File.GetLastWriteTime(path);
                    description = description + "Last modified: " + modified.ToString() + "\r\n";
                } catch {
                }
                tipPrefix = "";
                tipLink = "Open in Visual Studio";
                tipHandler = (sender, args) => completionContext.LanguageService.OpenLocation(path, -1, -1);
            }
        }
        return description;
    }
    protected override bool ShowsFolderHints {
        get {
            return false;
        }
    }
    public override bool Commit(IVsTextView view, string typedText, int index, int selectionState, char commitChar, out string committedText) {
        try {
            committedText = null;
            if (index < 0 || index >= items.Count || selectionState == 0) {
                return false;
            }
            IncludeItem item = items[index];
            IVsTextLines buffer;
            ErrorHandler.ThrowOnFailure(view.GetBuffer(out buffer));
            int caretLine, caretColumn;
            ErrorHandler.ThrowOnFailure(view.GetCaretPos(out caretLine, out caretColumn));
            int lineLength;
            ErrorHandler.ThrowOnFailure(buffer.GetLengthOfLine(caretLine, out lineLength));
            string lineText;
            ErrorHandler.ThrowOnFailure(view.GetTextStream(caretLine, 0, caretLine, lineLength, out lineText));
            // The replaced range starts just after the nearest '<', '"', '/' or '\' before the
            // caret; without one the commit is refused.
            int start = lineText.LastIndexOfAny(new char[] { '<', '"', '/', '\\' }, caretColumn - 1);
            if (start == -1) {
                return false;
            }
            start++;
            // It ends at the next '>', '"', '/' or '\' at or after the caret, or at the line end.
            // Example: in "#include <sys/ti|me.h>" with the caret after "ti", the range covers
            // "time.h".
            int end = lineText.IndexOfAny(new char[] { '>', '"', '/', '\\' }, caretColumn);
            bool followedBySeparator = false;
            if (end == -1) {
                end = lineLength;
            } else {
                followedBySeparator = lineText[end] == '/' || lineText[end] == '\\';
            }
            ErrorHandler.ThrowOnFailure(view.ReplaceTextOnLine(caretLine, start, end - start, item.RelativePath, item.RelativePath.Length));
            // A separator commit character adds nothing here. A folder gets '/' unless a separator
            // already follows; a file gets '"' with showHidden or '>' otherwise, but only when the
            // commit character is not a closing delimiter and none already follows the caret.
            if (commitChar != '/' && commitChar != '\\') {
                if (item.IsFolder) {
                    if (!followedBySeparator) {
                        TypeChar(view, '/');
                    }
                } else if (commitChar != '>' && commitChar != '"' && lineText.IndexOfAny(new char[] { '>', '"' }, caretColumn) == -1) {
                    TypeChar(view, showHidden ? '"' : '>');
                }
            }
            return true;
        } catch (Exception ex) {
            // Any failure, including an out-of-range caret search, is logged and reported as no
            // commit.
            completionContext.Log.ReportException(ex, "while trying to insert an include file name/dir");
            committedText = null;
            return false;
        }
    }
    public override bool? GetCommitDecision(string typedText, int index, char commitChar) {
        // Tab, newline, Enter, quotes, slashes and angle brackets commit; every other character,
        // including letters and space, is an explicit refusal (false) rather than no decision.
        switch (commitChar) {
        case '\t':
        case '\n':
        case '\r':
        case '"':
        case '/':
        case '<':
        case '>':
        case '\\':
            return true;
        default:
            return false;
        }
    }
    public partial struct IncludeItem {
        /// <summary>
        /// Case-insensitive ordering by relative path, used to sort the results of CreateItems.
        /// </summary>
        public static int CompareByName(IncludeItem first, IncludeItem second) {
            return StringComparer.InvariantCultureIgnoreCase.Compare(first.RelativePath, second.RelativePath);
        }
    }
}
