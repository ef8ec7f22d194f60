/*
 * Backs a code-completion list for C and C++. Each index addresses either one of the mode-specific
 * extra items, which always come first, or the parsed item at index minus extraItems.Length in the
 * ParseResult2. Nearly every override starts by testing which of these two ranges the index falls
 * in. Suggestion kinds carry a label, an image group and a filter trigger through an attribute,
 * which reflection reads once into a static table, and each kind's ordinal doubles as its filter
 * bit. TryComplete commits the chosen entry into the text view and handles snippets, automatic
 * brackets and the rewriting of a matched C function call.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;
using ZalmeZa;

internal class CppCompletionSet : CompletionListBase
{

    /// <summary>
    /// Selects which single extra item, if any, the constructor places ahead of the parsed items.
    /// </summary>
    public enum CompletionMode { Default, Constructor, FunctionCall, Defined, Identifier };

    /// <summary>
    /// Per-kind metadata: the filter label, the LanguageFeature used as the image group, and the
    /// filter trigger character.
    /// </summary>
    private class KindInfoAttribute : System.Attribute
    {
        public readonly string Text;
        public readonly char Trigger;
        public readonly LanguageFeature Category;
        public KindInfoAttribute(string text, LanguageFeature category, char trigger)
        {
            this.Text = text;
            this.Category = category;
            this.Trigger = trigger;
        }
    }
    /// <summary>
    /// Each member's ordinal is both its filter bit and its slot in kindInfos; the eleven members
    /// before Unlisted match FilterFlagCount, and Unlisted carries no metadata.
    /// </summary>
    private enum SuggestionKind
    {

        [CppCompletionSet.KindInfoAttribute("smart suggestions", LanguageFeature.Feature25, 's')]
        SmartSuggestion,

        [CppCompletionSet.KindInfoAttribute("fields", LanguageFeature.Feature07, 'f')]
        Field,

        [CppCompletionSet.KindInfoAttribute("classes", LanguageFeature.Feature00, 'c')]
        Class,

        [CppCompletionSet.KindInfoAttribute("methods", LanguageFeature.Feature12, 'm')]
        Method,

        [CppCompletionSet.KindInfoAttribute("preprocessor macros", LanguageFeature.Feature09, 'p')]
        Macro,

        [CppCompletionSet.KindInfoAttribute("built-ins", LanguageFeature.Feature25, 'b')]
        BuiltIn,

        [CppCompletionSet.KindInfoAttribute("variables", LanguageFeature.Feature23, 'v')]
        Variable,

        [CppCompletionSet.KindInfoAttribute("typedefs", LanguageFeature.Feature20, 't')]
        Typedef,

        [CppCompletionSet.KindInfoAttribute("enums", LanguageFeature.Feature03, 'e')]
        Enum,

        [CppCompletionSet.KindInfoAttribute("enum values", LanguageFeature.Feature04, 'u')]
        EnumValue,

        [CppCompletionSet.KindInfoAttribute("templates", LanguageFeature.Feature19, 'l')]
        Template,
        Unlisted
    }
    /// <summary>
    /// Built by reflection during static initialization and indexed by SuggestionKind ordinal.
    /// </summary>
    private static readonly KindInfoAttribute[] kindInfos = BuildKindInfos();
    /// <summary>
    /// Taken from the parse options' IsUnderscoreAware; it switches how inheritance is detected and
    /// allows underscore filtering.
    /// </summary>
    public readonly bool UseUnderscoreRules;
    private ParseResult2 parseResult;
    private readonly CompletionMode mode;
    private string[] extraItems;        // Not included into parseResult.Items
    private Dictionary<string, VsExpansion> snippets;
    private ITextBuffer buffer;
    private readonly bool smartInsert;

    public readonly System.DateTime Timestamp;

    public CppCompletionSet(SourceFileSession session, ParseResult2 parseResult, int line, int column, CompletionMode mode, DateTime timestamp, Dictionary<string, VsExpansion> snippets, ITextBuffer buffer, bool smartInsert)
        : base(session, line, column)
    {
        this.parseResult = parseResult;
        this.mode = mode;
        extraItems = new string[0];
        this.snippets = snippets;
        this.buffer = buffer;
        this.smartInsert = smartInsert;
        this.Timestamp = timestamp;
        // Buffer edits are enabled only when the parse result has source text and the host version
        // number is below 10.
        if (this.parseResult.SourceText != null && session.ServiceObject.VSVersion < 10)
            EnableBufferEdits();

        ParseOptions2 options = parseResult.Options;
        UseUnderscoreRules = options.IsUnderscoreAware();
        // FunctionCall and Constructor items end in '(' so that TryComplete adds a bracket;
        // Constructor prefers "new Name(" built from FunctionName and falls back to "TypeName(";
        // Default adds nothing.
        switch (mode)
        {
            case CompletionMode.FunctionCall:
                if (!string.IsNullOrEmpty(options.FunctionName))
                    extraItems = new string[] { options.FunctionName + "(" };
                break;
            case CompletionMode.Constructor:
                if (!string.IsNullOrEmpty(options.FunctionName))
                    extraItems = new string[] { "new " + options.FunctionName + "(" };
                else if (!string.IsNullOrEmpty(options.TypeName))
                    extraItems = new string[] { options.TypeName + "(" };
                break;
            case CompletionMode.Defined:
                extraItems = new string[] { "defined" };
                break;
            case CompletionMode.Identifier:
                if (!string.IsNullOrEmpty(options.TypeName))
                    extraItems = new string[] { options.TypeName };
                break;
        }
    }

    /// <summary>
    /// Returns null for ordinals outside the table, which includes Unlisted.
    /// </summary>
    private static KindInfoAttribute GetKindInfo(SuggestionKind kind)
    {
        int index = (int)kind;
        if (index < 0 || index >= kindInfos.Length)
            return null;
        return kindInfos[index];
    }

    /// <summary>
    /// An item's filter bit is its SuggestionKind ordinal, so extra items map to bit 0.
    /// </summary>
    protected override int GetItemBitIndex(int index)
    {
        return (int)GetSuggestionKind(index);
    }

    private static KindInfoAttribute[] BuildKindInfos()
    {
        // The array is sized by Unlisted, so Unlisted itself has no slot, and any kind without the
        // attribute would stay null.
        var result = new KindInfoAttribute[(int)SuggestionKind.Unlisted];
        foreach (var field in typeof(SuggestionKind).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
        {
            var kind = (SuggestionKind)field.GetValue(null);
            var attributes = field.GetCustomAttributes(typeof(KindInfoAttribute), false);
            if (attributes != null && attributes.Length >= 1 && attributes[0] is KindInfoAttribute)
            {
                int index = (int)kind;
                if (index < result.Length)
                    result[index] = attributes[0] as KindInfoAttribute;
            }
        }
        return result;
    }

    private SuggestionKind GetSuggestionKind(int index)
    {
        // Extra items are always smart suggestions, and parsed kinds without a case here fall back
        // to Variable.
        if (index < extraItems.Length)
            return SuggestionKind.SmartSuggestion;
        switch (parseResult.Items[index - extraItems.Length].Kind)
        {
            case ItemFlagsKind.Field:
                return SuggestionKind.Field;
            case ItemFlagsKind.Class:
                return SuggestionKind.Class;
            case ItemFlagsKind.Function:
            case ItemFlagsKind.Method:
                return SuggestionKind.Method;
            case ItemFlagsKind.MacroDefinition:
                return SuggestionKind.Macro;
            case ItemFlagsKind.Keyword:
                return SuggestionKind.BuiltIn;
            case ItemFlagsKind.Variable:
                return SuggestionKind.Variable;
            case ItemFlagsKind.Typedef:
                return SuggestionKind.Typedef;
            case ItemFlagsKind.Enum:
                return SuggestionKind.Enum;
            case ItemFlagsKind.EnumConstant:
                return SuggestionKind.EnumValue;
            case ItemFlagsKind.FunctionTemplate:
            case ItemFlagsKind.ClassTemplate:
                return SuggestionKind.Template;
            default:
                return SuggestionKind.Variable;
        }
    }

    internal SourceFileSession SourceBuffer
    {
        get
        {
            return this.Services;
        }
    }

    public override int Count
    {
        get
        {
            return parseResult.GetCount() + extraItems.Length;
        }
    }

    /// <summary>
    /// Extra items, or declaration tips being turned off, give no description. A name that matches
    /// a snippet gets the snippet's description. Otherwise the session builds a description from
    /// the parsed item and reports the declaration location through the opener, and the returned
    /// handler opens that location later.
    /// </summary>
    public override string GetItemInfo(int index, bool extended, out string label, out string location, out EventHandler openHandler)
    {
        var opener = new LocationOpener();
        opener.Owner = this;

        if (!Services.ServiceObject.Settings.CodeCompletion.EnableDeclarationTips || index < extraItems.Length)
        {
            label = null;
            location = null;
            openHandler = null;
            return null;
        }

        index -= extraItems.Length;
        string name = parseResult.GetName(index);
        VsExpansion expansion;
        if (snippets != null && snippets.TryGetValue(name, out expansion))
        {
            label = null;
            location = null;
            openHandler = null;
            return Services.ServiceObject.BuildSnippetDescription(expansion);
        }

        string description;
        using (Services.CodeCompletionLog.BeginOperation("Building declaration description for {0}", new object[] { name }))
        {
            // The out argument fills opener.Location directly, so the handler created below opens
            // the location found by this call.
            description = Services.GetSuggestionDescription(FormHeight, FormWidth, mode == CompletionMode.Constructor, parseResult, index, extended, out opener.Location);
            if (Services.CodeCompletionLog.IsEnabled)
            {
                if (string.IsNullOrEmpty(description))
                    Services.CodeCompletionLog.Log("Description for {0}: empty", new object[] { name });
                else
                    Services.CodeCompletionLog.Log("Description for {0}: {1} characters, {2} lines", new object[] { name, description.Length, description.Split('\n').Length });
            }

            if (Services.ServiceObject.Settings.CodeCompletion.ParseStructuredCommentsInTooltips)
                description = DocCommentFormatter.FormatStructuredComment(opener.Location) ?? description;

            label = "Declared: ";
            location = DocCommentFormatter.GetLocationText(opener.Location);
            openHandler = new EventHandler(opener.OnOpenLocation);
        }
        return description;
    }

    /// <summary>
    /// The image index is the feature group times six plus a marker offset, giving six images per
    /// group: private members use the Renamed marker, protected ones Modified, and others None.
    /// Extra items use the bulb image, and snippets use the snippet image whatever their kind.
    /// </summary>
    public override int GetImageIndex(int index)
    {
        if (index < extraItems.Length)
            return Services.ServiceObject.MapCustomImageIndex(CppLanguageService.CppLanguageServiceObject.CustomImageIndex.Bulb);

        index -= extraItems.Length;
        if ((parseResult.Items[index].Flags & ParseResult2.ItemFlags.Snippet) == ParseResult2.ItemFlags.Snippet)
            return Services.ServiceObject.MapCustomImageIndex(CppLanguageService.CppLanguageServiceObject.CustomImageIndex.Snippet);

        MarkerKind marker;
        switch (parseResult.Items[index].Scope)
        {
            case ScopeKind.Private:
                marker = MarkerKind.Renamed;
                break;
            case ScopeKind.Protected:
                marker = MarkerKind.Modified;
                break;
            default:
                marker = MarkerKind.None;
                break;
        }

        SuggestionKind kind = GetSuggestionKind(index + extraItems.Length);
        LanguageFeature feature = LanguageFeature.Feature23;
        KindInfoAttribute info = GetKindInfo(kind);
        // An Unlisted kind keeps the variables group as its default.
        if (info != null)
            feature = info.Category;
        return (int)feature * 6 + (int)marker;
    }

    /// <summary>
    /// Static lookup by kind ordinal for the filter UI; an unknown ordinal gives image -1, no text
    /// and '\0'. The image index is the group base with no marker offset.
    /// </summary>
    public static void GetKindDetails(int kind, out int imageIndex, out string text, out char trigger)
    {
        KindInfoAttribute info = GetKindInfo((SuggestionKind)kind);
        if (info == null)
        {
            imageIndex = -1;
            text = null;
            trigger = '\0';
            return;
        }
        imageIndex = (int)info.Category * 6;
        text = info.Text;
        trigger = info.Trigger;
    }

    /// <summary>
    /// Index -1 means nothing is selected, so nothing is inserted; extra items drop their trailing
    /// '(' because the bracket is typed separately on commit.
    /// </summary>
    public override string GetInsertText(int index)
    {
        if (index == -1)
            return "";
        if (index < extraItems.Length)
            return extraItems[index].TrimEnd('(');
        index -= extraItems.Length;
        return parseResult.GetName(index);
    }

    /// <summary>
    /// For a parsed item, returns the number of leading underscores in its name, read from
    /// parseResult.Text at NameOffset and capped at NameLength; for example, "__init" gives 2.
    /// </summary>
    protected override int GetFilterTextLength(int index)
    {
        if (index < extraItems.Length)
            return base.GetFilterTextLength(index);

        ParseResult2.ParsedItem item = parseResult.Items[index - extraItems.Length];
        int underscores = 0;
        while (underscores < item.NameLength && parseResult.Text[item.NameOffset + underscores] == '_')
            underscores++;
        return underscores;
    }

    /// <summary>
    /// An item's description is simply its insert text.
    /// </summary>
    public override string GetDescription(int index)
    {
        return GetInsertText(index);
    }

    public override int GetItemLength(int index)
    {
        if (index < extraItems.Length)
            return base.GetItemLength(index);
        return parseResult.Items[index - extraItems.Length].NameLength;
    }

    /// <summary>
    /// Own members are never inherited. With underscore rules, any item not marked DirectMember
    /// counts as inherited; otherwise only the Inherited flag decides.
    /// </summary>
    public override bool IsInherited(int index)
    {
        if (index < extraItems.Length)
            return false;
        index -= extraItems.Length;
        ParseResult2.ItemFlags flags = parseResult.Items[index].Flags;
        if ((flags & ParseResult2.ItemFlags.OwnMember) != 0)
            return false;
        if (UseUnderscoreRules)
            return (flags & ParseResult2.ItemFlags.DirectMember) == 0;
        return (flags & ParseResult2.ItemFlags.Inherited) != 0;
    }

    public override bool IsInaccessible(int index)
    {
        if (index < extraItems.Length)
            return false;
        index -= extraItems.Length;
        // Either the Hidden link kind or the Inaccessible flag on its own makes the item
        // inaccessible.
        return parseResult.Items[index].LinkKind == ItemLinkKind.Hidden || (parseResult.Items[index].Flags & ParseResult2.ItemFlags.Inaccessible) != 0;
    }

    /// <summary>
    /// ORs together one bit per kind present; for example, a list holding a field and a method sets
    /// bits 1 and 3, and any extra item sets bit 0.
    /// </summary>
    public int GetKindMask()
    {
        int mask = 0;
        for (int i = 0; i < parseResult.Items.Length; i++)
            mask |= 1 << GetItemBitIndex(i + extraItems.Length);
        if (extraItems.Length != 0)
            mask |= 1;
        return mask;
    }

    protected override bool IsFilterable
    {
        get
        {
            // Filtering needs both underscore-aware parsing and the user setting.
            return UseUnderscoreRules && Services.ServiceObject.Settings.CodeCompletion.EnableUnderscoreFiltering;
        }
    }

    public override bool SupportsFilters
    {
        get
        {
            return Services.ServiceObject.EffectiveSuggestionListGUI == CppLanguageService.CppLanguageServiceSettings.SuggestionListGUIType.Advanced;
        }
    }

    public override int FilterFlagCount
    {
        get
        {
            // Equals the number of SuggestionKind members that carry metadata.
            return 11;
        }
    }

    private bool IsKeyword(string text)
    {
        return Services.ServiceObject.IsKeyword(text);
    }

    /// <summary>
    /// Returns false only when the parsed index is out of range or nothing is selected; otherwise
    /// it inserts text and returns true, even if bracket insertion fails. Tab forces a selection.
    /// Extra items are inserted from their stored text. A typed keyword committed by anything but
    /// Tab or Enter, and any text when ':' is typed on a blank line, are inserted as typed. Every
    /// other case uses the parsed item's name.
    /// </summary>
    public override bool TryComplete(IVsTextView view, string text, int index, int selected, char commitChar, out string insertedText)
    {
        char bracket = '\0';
        if (commitChar == '\t')
            selected = 1;

        string completion;
        if (index >= 0 && index < extraItems.Length)
        {
            completion = extraItems[index];
            // Only one trailing '(' is removed here; the bracket logic below supplies it again.
            if (completion.EndsWith("("))
            {
                completion = completion.Substring(0, completion.Length - 1);
                bracket = '(';
            }
        }
        else if (commitChar != '\t' && commitChar != '\r' && IsKeyword(text))
        {
            completion = text;
        }
        else if (commitChar == ':' && IsLineBlank(view) == true)
        {
            completion = text;
        }
        else
        {
            index -= extraItems.Length;
            if (index < 0 || index >= parseResult.Items.Length || selected == 0)
            {
                insertedText = null;
                return false;
            }

            ParseResult2.ParsedItem item = parseResult.Items[index];
            completion = parseResult.GetName(index);
            // Functions, function templates and methods get '(' when that setting is on. Because
            // function templates take this branch, only class templates reach the '<' rule below,
            // and they don't get '<' when '<' itself was the commit character.
            if (item.Kind == ItemFlagsKind.Function || item.Kind == ItemFlagsKind.FunctionTemplate || item.Kind == ItemFlagsKind.Method)
            {
                if (Services.ServiceObject.Settings.CodeCompletion.InsertBracketsAfterFunctionCalls)
                    bracket = '(';
            }
            else if (LanguageService.Settings.CodeCompletion.AutoInsertTemplateBrackets)
            {
                if ((item.Kind == ItemFlagsKind.FunctionTemplate || item.Kind == ItemFlagsKind.ClassTemplate) && commitChar != '<')
                    bracket = '<';
            }

            // An item matched as a C function is not inserted by name; the matched text is
            // rewritten into a call, and the method returns before the bracket and snippet steps.
            if ((item.Flags & ParseResult2.ItemFlags.CFunctionMatch) != 0)
            {
                if (!parseResult.FunctionMatch.IsValid())
                    throw new Exception("Unable to commit matched C function");
                insertedText = null;
                CommitMatchedFunction(view, FormHeight, parseResult.FunctionMatch.Offset, parseResult.FunctionMatch.Length, completion, item.Flags);
                return true;
            }
        }

        // Replacement runs to the end of the word only with smart insert, a commit by Tab, newline
        // or no character, and no bracket to add.
        bool replaceToWordEnd = smartInsert && (commitChar == '\0' || commitChar == '\t' || commitChar == '\n') && bracket == '\0';
        SourceCoordinates position = ReplaceCurrentWord(view, completion, smartInsert, replaceToWordEnd);
        insertedText = completion;

        if ((commitChar == '\t' || commitChar == '\r') && snippets != null)
        {
            VsExpansion expansion;
            if (snippets.TryGetValue(completion, out expansion))
            {
                // The snippet span ends at the returned caret position and starts
                // completion.Length characters earlier, so it covers exactly the inserted name.
                buffer.SetSpanTag(expansion, new Microsoft.VisualStudio.TextManager.Interop.TextSpan
                {
                    iStartLine = position.Line,
                    iEndLine = position.Line,
                    iStartIndex = position.CharOffset - completion.Length,
                    iEndIndex = position.CharOffset
                });
                // Unless an extra Tab is required, a Tab is sent so the snippet expands at once.
                if (!Services.ServiceObject.Settings.CodeCompletion.RequireExtraTabForSnippets)
                    HandleTypedChar(view, '\t');
                return true;
            }
        }

        try
        {
            if (bracket != '\0')
            {
                IVsTextLines lines;
                Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(view.GetBuffer(out lines));
                int lineLength;
                lines.GetLengthOfLine(position.Line, out lineLength);
                string rest;
                Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(lines.GetLineText(position.Line, position.CharOffset, position.Line, lineLength, out rest));

                // If the bracket already follows the insertion point, either directly or after one
                // space, the caret skips past it instead of typing another.
                if (rest.Length >= 1 && rest[0] == bracket)
                    view.SetCaretPos(position.Line, position.CharOffset + 1);
                else if (rest.Length >= 2 && rest[0] == ' ' && rest[1] == bracket)
                    view.SetCaretPos(position.Line, position.CharOffset + 2);
                else
                {
                    if (Services.ServiceObject.Settings.CodeCompletion.InsertSpacesAfterFunctionCalls)
                        HandleTypedChar(view, ' ');
                    try
                    {
                        // Bracket matching is on only while the bracket is typed, and the finally
                        // block turns it off even if typing throws.
                        Services.BracketMatchingEnabled = true;
                        HandleTypedChar(view, bracket);
                        Services.SetTypedChar(bracket);
                        int caretLine, caretColumn;
                        // For '<', the caret position after '<' is saved, '>' is typed, and the
                        // caret goes back between the pair.
                        if (bracket == '<' && Microsoft.VisualStudio.ErrorHandler.Succeeded(view.GetCaretPos(out caretLine, out caretColumn)))
                        {
                            HandleTypedChar(view, '>');
                            view.SetCaretPos(caretLine, caretColumn);
                        }
                    }
                    finally
                    {
                        Services.BracketMatchingEnabled = false;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Services.CodeCompletionLog.LogException(ex, "while trying to suggest a function/method call");
        }
        return true;
    }

    /// <summary>
    /// Rewrites the matched expression into a call, and throws unless the word span lies on the
    /// given line and reaches at least start + length. The first length characters from start
    /// become the argument, prefixed with '&amp;' for PassByAddress. For example, "memset" with
    /// "buf" passed by address gives "memset(&amp;buf, )" with the caret before ')'. A
    /// SingleArgument function such as "strlen" with "s" gives "strlen(s)" with the caret at the
    /// end.
    /// </summary>
    private void CommitMatchedFunction(IVsTextView view, int line, int start, int length, string functionName, ParseResult2.ItemFlags flags)
    {
        Microsoft.VisualStudio.TextManager.Interop.TextSpan span = CompletionListBase.GetWordSpan(view, -1, -1);
        if (span.iEndLine != span.iStartLine || span.iEndLine != line)
            throw new Exception(string.Format("Unexpected multi-line span ({0}..{1}/{2})", span.iStartLine, span.iEndLine, line));
        if (span.iEndIndex < start + length)
            throw new Exception(string.Format("Unexpected word span ({0}..{1}/{2} +{3})", span.iStartIndex, span.iEndIndex, start, length));

        string wordText;
        Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(view.GetTextStream(line, start, line, span.iEndIndex, out wordText));
        string argument = wordText.Substring(0, length);
        if ((flags & ParseResult2.ItemFlags.PassByAddress) != 0)
            argument = "&" + argument;

        string suffix = "";
        string replacement = functionName + "(" + argument;
        if ((flags & ParseResult2.ItemFlags.SingleArgument) == 0)
        {
            replacement += ", ";
            suffix = ")";
        }
        else
            replacement += ")";
        replacement += suffix;

        // Everything from start up to the end of the word span is replaced.
        Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(view.ReplaceTextOnLine(line, start, span.iEndIndex - start, replacement, replacement.Length));
        view.SetCaretPos(line, start + replacement.Length - suffix.Length);
    }

    /// <summary>
    /// Returns true for an empty or whitespace-only line and null in every other case, including
    /// failures; it never returns false.
    /// </summary>
    private bool? IsLineBlank(IVsTextView view)
    {
        try
        {
            string lineText;
            if (Microsoft.VisualStudio.ErrorHandler.Succeeded(view.GetTextStream(FormHeight, 0, FormHeight, FormWidth, out lineText)) && lineText.Trim() == "")
                return true;
        }
        catch
        {
        }
        return null;
    }

    public override Image GetItemImage(int index)
    {
        if (index < extraItems.Length)
            return null;
        // Green marks an exact type match and yellow a partial one; exact wins when both flags are
        // set.
        if (Services.ServiceObject.Settings.CodeCompletion.ShowTypeMatchingIcons)
        {
            ParseResult2.ItemFlags flags = parseResult.Items[index - extraItems.Length].Flags;
            if ((flags & ParseResult2.ItemFlags.ExactTypeMatch) != 0)
                return VisualGDBLanguageServices.Resources.green6;
            if ((flags & ParseResult2.ItemFlags.PartialTypeMatch) != 0)
                return VisualGDBLanguageServices.Resources.yellow6;
        }
        return null;
    }

    protected override int GroupCount
    {
        get
        {
            return 2;
        }
    }

    /// <summary>
    /// Extra items, exact type matches and own members rank 0, partial matches rank 1, and all
    /// other items rank 2.
    /// </summary>
    protected override int GetGroupIndex(int index)
    {
        if (index < extraItems.Length)
            return 0;
        ParseResult2.ItemFlags flags = parseResult.Items[index - extraItems.Length].Flags;
        if ((flags & (ParseResult2.ItemFlags.ExactTypeMatch | ParseResult2.ItemFlags.OwnMember)) != 0)
            return 0;
        if ((flags & ParseResult2.ItemFlags.PartialTypeMatch) != 0)
            return 1;
        return 2;
    }

    /// <summary>
    /// The mask is stored on the shared service object, so the chosen filters carry over to later
    /// completion lists.
    /// </summary>
    public override int FilterFlags
    {
        get
        {
            return Services.ServiceObject.SuggestionTypeMask;
        }
        set
        {
            Services.ServiceObject.SuggestionTypeMask = value;
        }
    }

    /// <summary>
    /// Maps symbol kinds to LanguageFeature groups: lambdas count with methods, enums join the
    /// class group here, and unmapped kinds return -1.
    /// </summary>
    internal static LanguageFeature MapTokenCategory(SymbolKind kind)
    {
        switch (kind)
        {
            case SymbolKind.EnumValue:
                return LanguageFeature.Feature04;
            case SymbolKind.Field:
            case SymbolKind.BitField:
                return LanguageFeature.Feature07;
            case SymbolKind.TemplateTypeParameter:
            case SymbolKind.TemplateParameter:
                return LanguageFeature.Feature19;
            case SymbolKind.Function:
            case SymbolKind.Method:
            case SymbolKind.VirtualMethod:
            case SymbolKind.Constructor:
            case SymbolKind.Destructor:
            case SymbolKind.Operator:
            case SymbolKind.OverrideMethod:
            case SymbolKind.AbstractMethod:
            case SymbolKind.Lambda:
            case SymbolKind.StaticMethod:
                return LanguageFeature.Feature12;
            case SymbolKind.LocalVariable:
            case SymbolKind.Parameter:
            case SymbolKind.GlobalVariable:
            case SymbolKind.StaticVariable:
            case SymbolKind.MemberVariable:
            case SymbolKind.ExternVariable:
            case SymbolKind.ThreadLocalVariable:
            case SymbolKind.ReferenceVariable:
                return LanguageFeature.Feature23;
            case SymbolKind.Macro:
                return LanguageFeature.Feature09;
            case SymbolKind.Namespace:
                return LanguageFeature.Feature15;
            case SymbolKind.Class:
            case SymbolKind.Enum:
            case SymbolKind.Struct:
            case SymbolKind.Union:
            case SymbolKind.TypeAlias:
                return LanguageFeature.Feature00;
            default:
                return (LanguageFeature)(-1);
        }
    }

    /// <summary>
    /// Returns true at once when the current text starts with a digit, or when the text is empty
    /// and a digit is typed; in any other case the base decides.
    /// </summary>
    public override bool? ShouldCommit(string text, int position, char typedChar)
    {
        if (!string.IsNullOrEmpty(text) && text[0] >= '0' && text[0] <= '9')
            return true;
        if (string.IsNullOrEmpty(text) && typedChar >= '0' && typedChar <= '9')
            return true;
        return base.ShouldCommit(text, position, typedChar);
    }

    public override TextPair GetCurrentEntry()
    {
        // For C++ this returns the pair "." to "->"; any other language uses the base entry.
        if (parseResult.Options.Language == LanguageKind.Cpp)
            return new TextPair { Key = ".", Value = "->" };
        return base.GetCurrentEntry();
    }

    public override void ApplyText(string oldText, string newText)
    {
        base.ApplyText(oldText, newText);
        // FormWidth moves by the change in length; for example, replacing "ab" with "abcd" adds 2.
        FormWidth += newText.Length - oldText.Length;
    }

    /// <summary>
    /// Holds the declaration location found by GetItemInfo, so the event handler can open it later
    /// in the editor.
    /// </summary>
    private sealed class LocationOpener
    {
        public CppCompletionSet Owner;
        public SnippetExpansionRef Location;

        internal void OnOpenLocation(object sender, EventArgs e)
        {
            Owner.Services.ServiceObject.OpenLocation(Location.File, Location.Line, Location.Column);
        }
    }

}
