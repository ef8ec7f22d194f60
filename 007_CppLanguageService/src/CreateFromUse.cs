/*
 * Turns a compiler diagnostic about an undeclared name or an unmatched constructor into a
 * quick-fix action that generates a function, constructor or field stub. Create filters on the
 * diagnostic kind, runs AnalyzeContext on the text at the error to find the name, any argument
 * list and any "= ... ;" initializer, and picks a subclass from what it found. Run later maps the
 * stored location through edits made since then, re-runs AnalyzeContext on the current text, and
 * turns the coordinates it finds into buffer offsets through TextOffsetAdapter. It then hands them
 * to the subclass's Apply, which asks the parser backend for a signature and shows a dialog,
 * returning false when the user cancels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio;
using ZalmeZa;

/// <summary>
/// Base for the stub actions; holds the context found when the action was offered, plus the session
/// and buffer needed to redo the analysis in Run.
/// </summary>
internal abstract class CreateFromUsageAction
{
    /// <summary>
    /// Token positions found around the failing name; every coordinate starts out invalid and stays
    /// so when the matching syntax is absent.
    /// </summary>
    public struct ActionContext
    {
        /// <summary>
        /// Line and column of the identifier the diagnostic points at.
        /// </summary>
        public SourceCoordinates StartLocation;
        public string Name;
        /// <summary>
        /// First token after an "=" that follows the expression start, set by the last pass of
        /// AnalyzeContext.
        /// </summary>
        public SourceCoordinates InitializerStart;
        /// <summary>
        /// Span of the token chain built at the error location.
        /// </summary>
        public SourceSpan ExpressionSpan;
        /// <summary>
        /// Position of the closing ")" of the argument list, or of the "(" itself when the list is
        /// empty.
        /// </summary>
        public SourceCoordinates ArgumentsEnd;
        /// <summary>
        /// From the first token after "=" up to the start of the ";" that ends the statement.
        /// </summary>
        public SourceSpan InitializerSpan;

        /// <summary>
        /// True once a matching ")" was found; Create uses this to choose a function or constructor
        /// stub.
        /// </summary>
        public bool HasArgumentList
        {
            get { return ArgumentsEnd.Valid; }
        }

        public bool HasInitializerStart
        {
            get { return InitializerStart.Valid; }
        }

        public bool HasValidInitializerSpan
        {
            get { return InitializerSpan.IsValid(); }
        }

        /// <summary>
        /// An action is only built when an identifier token was found at the error location and its
        /// text is non-empty.
        /// </summary>
        public bool IsValid
        {
            get { return StartLocation.Valid && !string.IsNullOrEmpty(Name); }
        }
    }

    /// <summary>
    /// What Run needs to re-read the code: the file session and the editor buffer.
    /// </summary>
    public struct ActionInput
    {
        public SourceFileSession project;
        public Microsoft.VisualStudio.Package.Source document;
    }

    /// <summary>
    /// Analysis from the time Create ran; Run only uses its StartLocation and analyses the current
    /// text again.
    /// </summary>
    protected readonly ActionContext context;
    protected readonly ActionInput input;

    /// <summary>
    /// Receives the re-analysed state with offsets already filled in; its result is what Run
    /// returns.
    /// </summary>
    protected abstract bool Apply(FixItAnalysis analysis, SourceCoordinates location, ActionState state);

    protected CreateFromUsageAction(ActionContext context, ActionInput input)
    {
        this.context = context;
        this.input = input;
    }

    /// <summary>
    /// A second variant offered alongside this one, or null; only ConstructorStubAction overrides
    /// it.
    /// </summary>
    public virtual CreateFromUsageAction SubAction
    {
        get { return null; }
    }

    /// <summary>
    /// Returns null for any other diagnostic kind, for an invalid context, for a name followed by
    /// neither "(" nor a complete "= ... ;" initializer, or when analysis throws. For example,
    /// UndeclaredFunction at "foo(1);" gives a function stub, NoMatchingConstructor at "Point(1,
    /// 2)" a constructor stub, and UndeclaredIdentifier at "x = 5;" a field stub.
    /// </summary>
    public static CreateFromUsageAction Create(ErrorInfo error, SourceFileSession session, Microsoft.VisualStudio.Package.Source buffer, string text)
    {
        try
        {
            DiagnosticKind kind = (DiagnosticKind)error.Kind;
            switch (kind)
            {
                case DiagnosticKind.UndeclaredIdentifier:
                case DiagnosticKind.UndeclaredFunction:
                case DiagnosticKind.NoMemberInClass:
                case DiagnosticKind.NoMatchingConstructor:
                    break;
                default:
                    return null;
            }

            // The diagnostic's start line and column must point at the first character of the
            // identifier, or AnalyzeContext throws.
            ActionContext data = AnalyzeContext(error.Span.iStartLine, error.Span.iStartIndex, session, buffer, text);
            if (!data.IsValid)
                return null;

            ActionInput actionInput = new ActionInput() { project = session, document = buffer };

            // An argument list wins over an initializer; after "(" the first pass never records an
            // initializer span.
            if (data.HasArgumentList)
            {
                if (kind == DiagnosticKind.NoMatchingConstructor)
                    return new ConstructorStubAction(data, actionInput, true);
                return new FunctionStubAction(data, actionInput, string.Format("Create function/method stub for '{0}'", data.Name));
            }
            else if (data.HasValidInitializerSpan)
                return new FieldStubAction(data, actionInput);

            // Reached when the name is followed by neither a closed argument list nor an
            // initializer ending in ";".
            return null;
        }
        catch (Exception e)
        {
            // Any failure during analysis is logged and turned into no action, so an unusual
            // layout just offers no fix.
            session.DiagnosticLog.LogMessage(e, "while trying to build a create-from-use action");
            return null;
        }
    }

    /// <summary>
    /// Scans tokens from the identifier at (line, index) in three passes: the first reads the name
    /// and what follows it, the second builds a token chain for the expression span, the third
    /// looks for "=" after the first token at the expression start. Returns early with an invalid
    /// context when the first token is not an identifier, and throws when the token is misaligned
    /// or no expression span is found.
    /// </summary>
    internal static ActionContext AnalyzeContext(int line, int index, SourceFileSession session, Microsoft.VisualStudio.Package.Source buffer, string text)
    {
        // Every coordinate starts invalid so the Has... properties and IsValid report false for
        // anything the passes do not find.
        ActionContext data = new ActionContext()
        {
            StartLocation = SourceCoordinates.Invalid,
            InitializerStart = SourceCoordinates.Invalid,
            ExpressionSpan = new SourceSpan(SourceCoordinates.Invalid, SourceCoordinates.Invalid),
            ArgumentsEnd = SourceCoordinates.Invalid,
            InitializerSpan = new SourceSpan(SourceCoordinates.Invalid, SourceCoordinates.Invalid)
        };

        using (var rb = new DirectiveUtilities.LineTokenizer(session, text, line, index, buffer))
        {
            // First-pass state: whether "(" or "=" came right after the name, and the nesting
            // depth inside the parentheses.
            bool firstToken = true, parensSeen = false, assignmentSeen = false;

            // Counts every token inside the parentheses, not arguments; only whether it is zero
            // matters.
            int argumentsSeen = 0;
            SourceCoordinates assignmentStart = SourceCoordinates.Invalid;
            SourceCoordinates parensStart = SourceCoordinates.Invalid;
            int parenCount = 0;

            foreach (var tref in rb.EnumerateTokens(true, index, -1, false))
            {
                var tr = tref;
                if (firstToken)
                {
                    // A non-identifier at the error leaves StartLocation invalid, so IsValid is
                    // false and Create returns null.
                    if (tr.Token.Kind != Tokenizer.TokenKind.Identifier)
                        return data;

                    // The tokenizer must start exactly at the diagnostic's column; a mismatch
                    // means location and text disagree.
                    if (tr.Line != line || tr.Token.Start != index)
                        throw new Exception("Error location is not pointing at start of token");

                    data.StartLocation = new SourceCoordinates(tr.Line, tr.Token.Start);
                    data.Name = rb.GetTokenText(tr);
                    firstToken = false;
                }
                else if (!parensSeen && !assignmentSeen)
                {
                    string txt = rb.GetTokenText(tr);

                    // Only the token directly after the name is examined; anything other than "("
                    // or "=" ends the pass with no argument list or initializer.
                    if (txt == "(")
                    {
                        parensStart = new SourceCoordinates(tr.Line, tr.Token.Start);
                        parensSeen = true;
                    }
                    else if (txt == "=")
                    {
                        assignmentSeen = true;
                    }
                    else
                        break;
                }
                else if (parensSeen)
                {
                    string txt = rb.GetTokenText(tr);
                    // A nested "(" raises the depth and a ")" lowers it; the list ends at the ")"
                    // that takes the depth below zero. For "f(a, (b))": a and "," count, "(" goes
                    // to depth 1, b counts, the first ")" returns to 0, and the second goes to -1
                    // and is recorded.
                    if (txt == "(")
                        parenCount++;
                    else if (txt == ")" && --parenCount < 0)
                    {
                        // With "f()" the closing ")" is the first token, so ArgumentsEnd is set to
                        // the "(" position instead.
                        if (argumentsSeen == 0)
                            data.ArgumentsEnd = parensStart;
                        else
                            data.ArgumentsEnd = new SourceCoordinates(tr.Line, tr.Token.Start);
                        break;
                    }
                    argumentsSeen++;
                }
                else if (assignmentSeen)
                {
                    // The first token after "=" starts the initializer span, even when that token
                    // is itself ";".
                    if (!assignmentStart.Valid)
                        assignmentStart = new SourceCoordinates(tr.Line, tr.Token.Start);

                    // Only a ";" closes the span; without one among the enumerated tokens
                    // InitializerSpan stays invalid and no field action is offered.
                    if (rb.GetTokenText(tr) == ";")
                    {
                        data.InitializerSpan = new SourceSpan(assignmentStart, new SourceCoordinates(tr.Line, tr.Token.Start));
                        break;
                    }
                }
            }

            // A second enumeration from the error position; a null chain or an invalid span aborts
            // with an exception that Create logs.
            CppCompletionSource.TokenChainBuilder.TokenChain boundaries = CppCompletionSource.TokenChainBuilder.BuildChain(rb, rb.EnumerateTokens(false, index, -1, false));
            if (boundaries == null)
                throw new Exception(string.Format("Cannot determine the span of the expression at ({0},{1})", line, index));

            data.ExpressionSpan = boundaries.GetSpan();
            if (!data.ExpressionSpan.IsValid())
                throw new Exception(string.Format("Cannot determine the span of the expression at ({0},{1})", line, index));

            // Third pass: skip the token at the expression start, accept any run of "=" tokens,
            // and record the next other token as InitializerStart only if an "=" came first; any
            // other second token stops the loop with InitializerStart left invalid.
            bool foundAssignmentOperator = false;
            int tokensToSkip = 1;
            foreach (var tref in rb.EnumerateTokens(false, data.ExpressionSpan.startCoordinates.CharOffset, data.ExpressionSpan.startCoordinates.Line, false))
            {
                if (tokensToSkip > 0)
                    tokensToSkip--;
                else if (rb.GetTokenText(tref) == "=")
                    foundAssignmentOperator = true;
                else
                {
                    if (foundAssignmentOperator)
                        data.InitializerStart = new SourceCoordinates(tref.Line, tref.Token.Start);
                    break;
                }
            }
        }

        return data;
    }

    /// <summary>
    /// Redoes the analysis against the current buffer, since the text may have changed after Create
    /// ran. Throws when the saved location no longer maps or no longer starts an identifier;
    /// otherwise returns what Apply returns.
    /// </summary>
    public bool Run(FixItAnalysis analysis)
    {
        // The saved coordinate is passed through analysis.MapLocation; an invalid result stops the
        // action.
        SourceCoordinates loc = analysis.MapLocation(context.StartLocation, SourceChangeTracker.MappingMode.Default);
        if (!loc.Valid)
            throw new Exception("The code modifications since last check interfere with create-from-usage logic");

        string text = input.document.GetText();
        ActionContext d = AnalyzeContext(loc.Line, loc.CharOffset, input.project, input.document, text);
        if (!d.IsValid)
            throw new Exception("The code modifications since last check interfere with create-from-usage logic");

        IVsTextLines textLines = input.document.GetTextLines();
        // A single-element array because VisitCoordinates takes an array of states; only pos[0] is
        // used afterwards.
        ActionState[] pos = new ActionState[1];
        JalsaVioBackend.SourceText file = input.project.ParserBackend.LoadSourceText(input.project.FilePath);
        if (file == null)
            throw new Exception("Cannot get the contents of " + input.project.FilePath);
        // Offsets are computed from the fresh analysis d, not from the stored context.
        pos[0].Analysis = d;
        // Given the file bytes from the parser backend, the state array and the adapter; the
        // adapter's SetOffset is the only code here that writes the offset fields Apply reads.
        ValueMapper.VisitCoordinates<ActionState>(file.Bytes, pos, new TextOffsetAdapter(textLines));

        return Apply(analysis, loc, pos[0]);
    }

    /// <summary>
    /// Buffer offsets matching the coordinates in Analysis; SetOffset stores -1 for each whose
    /// coordinate is invalid.
    /// </summary>
    protected struct ActionState
    {
        public ActionContext Analysis;
        public int StartOffset;
        public int InitializerOffset;
        public int ExpressionStartOffset;
        public int ExpressionEndOffset;
        public int ArgumentsEndOffset;
        public int SpanStartOffset;
        public int SpanEndOffset;
    }

    /// <summary>
    /// Exposes the seven coordinates of ActionState.Analysis by index 0–6; FieldCount and both
    /// switches must keep the same index order, so a new field needs a case in each and a higher
    /// count.
    /// </summary>
    private class TextOffsetAdapter : ValueMapper.IFieldMapper<ActionState>
    {
        IVsTextLines m_textLines;

        public TextOffsetAdapter(IVsTextLines textLines)
        {
            this.m_textLines = textLines;
        }

        public int FieldCount
        {
            get { return 7; }
        }

        /// <summary>
        /// Converts a line and column into a buffer position; returns 0 for an invalid coordinate
        /// or an index outside 0–6.
        /// </summary>
        public int GetOffset(ref ActionState o, int uniqueSpanIndex)
        {
            SourceCoordinates loc;
            switch (uniqueSpanIndex)
            {
                case 0: loc = o.Analysis.StartLocation; break;
                case 1: loc = o.Analysis.InitializerStart; break;
                case 2: loc = o.Analysis.ExpressionSpan.startCoordinates; break;
                case 3: loc = o.Analysis.ExpressionSpan.endCoordinates; break;
                case 4: loc = o.Analysis.ArgumentsEnd; break;
                case 5: loc = o.Analysis.InitializerSpan.startCoordinates; break;
                case 6: loc = o.Analysis.InitializerSpan.endCoordinates; break;
                default: return 0;
            }

            if (!loc.Valid)
                return 0;

            int pos;
            // ThrowOnFailure turns a failing HRESULT from the text buffer into an exception that
            // propagates out of Run.
            ErrorHandler.ThrowOnFailure(m_textLines.GetPositionOfLineIndex(loc.Line, loc.CharOffset, out pos));
            return pos;
        }

        /// <summary>
        /// Writes -1 instead of the mapped value when the source coordinate is invalid, so an
        /// absent position is distinct from offset 0.
        /// </summary>
        public void SetOffset(ref ActionState o, int uniqueSpanIndex, int newValue)
        {
            switch (uniqueSpanIndex)
            {
                case 0: o.StartOffset = o.Analysis.StartLocation.Valid ? newValue : -1; break;
                case 1: o.InitializerOffset = o.Analysis.InitializerStart.Valid ? newValue : -1; break;
                case 2: o.ExpressionStartOffset = o.Analysis.ExpressionSpan.startCoordinates.Valid ? newValue : -1; break;
                case 3: o.ExpressionEndOffset = o.Analysis.ExpressionSpan.endCoordinates.Valid ? newValue : -1; break;
                case 4: o.ArgumentsEndOffset = o.Analysis.ArgumentsEnd.Valid ? newValue : -1; break;
                case 5: o.SpanStartOffset = o.Analysis.InitializerSpan.startCoordinates.Valid ? newValue : -1; break;
                case 6: o.SpanEndOffset = o.Analysis.InitializerSpan.endCoordinates.Valid ? newValue : -1; break;
                default: break;
            }
        }
    }

}

/// <summary>
/// Offered when the name has an argument list and the diagnostic is not a constructor mismatch.
/// </summary>
internal class FunctionStubAction : CreateFromUsageAction
{
    string m_description;

    public FunctionStubAction(ActionContext data, ActionInput input, string description)
        : base(data, input)
    {
        this.m_description = description;
    }

    public override string ToString()
    {
        return m_description;
    }

    /// <summary>
    /// Returns false when the dialog is cancelled and true on OK.
    /// </summary>
    protected override bool Apply(FixItAnalysis analysis, SourceCoordinates loc, ActionState pos)
    {
        // The expression goes in as start offset plus length, e.g. start 40 and end 52 give length
        // 12; the argument-list end and identifier offset follow.
        StubSignature signature = input.project.ParserBackend.BuildFunctionStub(input.project.MasterTu, input.project.FilePath, pos.ExpressionStartOffset,
                                                                                pos.ExpressionEndOffset - pos.ExpressionStartOffset, pos.ArgumentsEndOffset, pos.StartOffset);
        using (CreateMethodStubForm dlg = new CreateMethodStubForm(new StubSource(signature, pos, input.project), input.project, pos.StartOffset))
        {
            if (((DisplayHelper)dlg).ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Adapts the backend's function signature to the stub dialog; the formatter is bound to the
    /// name found at the error.
    /// </summary>
    private class StubSource : StubSourceBase
    {
        StubSignature m_signature;
        string m_name;
        SignatureFormatter2 m_formatter;
        SourceFileSession m_session;

        public StubSource(StubSignature signature, ActionState pos, SourceFileSession session)
        {
            m_name = pos.Analysis.Name;
            m_signature = signature;
            m_formatter = new SignatureFormatter2(m_name, session.ParserBackend.HostInstance);
            m_session = session;
        }

        public StubSignature.Parameter[] Parameters
        {
            get { return m_signature.Parameters; }
        }

        public StubSignature.Member[] Members
        {
            get { return m_signature.Members; }
        }

        public bool IsNonStatic
        {
            get { return (m_signature.Flags & StubSignature.SignatureFlags.Static) == 0; }
        }

        /// <summary>
        /// Only the exact combination ClassMember|Static maps to a static class member; any other
        /// set with Static, such as Static alone, gives a free function implementation, and
        /// anything without Static gives ClassMember|FreeFunction|Implementation.
        /// </summary>
        public MethodFlags Flags
        {
            get
            {
                if (m_signature.Flags == (StubSignature.SignatureFlags.ClassMember | StubSignature.SignatureFlags.Static))
                    return MethodFlags.ClassMember | MethodFlags.StaticMember;
                if ((m_signature.Flags & StubSignature.SignatureFlags.Static) != 0)
                    return MethodFlags.FreeFunction | MethodFlags.Implementation;
                return MethodFlags.ClassMember | MethodFlags.FreeFunction | MethodFlags.Implementation;
            }
        }

        /// <summary>
        /// The preview flag is ignored; the declaration is built from the signature's return type
        /// and members with no extra options.
        /// </summary>
        public CodeBlock Build(MethodFlags flags, bool preview, string prefix, string suffix)
        {
            return m_formatter.BuildDeclaration(flags, m_signature.ReturnType, m_signature.Members, true, prefix, suffix, null);
        }

        public KeyValuePair<string[], string[]> GetSnippets(string[] lines, string prefix, string suffix)
        {
            return SignatureFormatter.RewriteFunctionHeader(lines, m_name, prefix, suffix, m_session.Host, true);
        }
    }
}

/// <summary>
/// Offered for a constructor mismatch with an argument list; each top-level instance carries a
/// second instance that also creates fields.
/// </summary>
internal class ConstructorStubAction : CreateFromUsageAction
{
    ConstructorStubAction m_fieldAction;
    string m_description;
    bool m_isField;

    /// <summary>
    /// The nested instance is made with createSubAction false, so nesting stops after one level;
    /// its object initializer runs after the constructor, replacing the description and setting
    /// m_isField.
    /// </summary>
    public ConstructorStubAction(ActionContext data, ActionInput input, bool createSubAction = true)
        : base(data, input)
    {
        m_description = string.Format("Create constructor stub for '{0}'", data.Name);
        if (createSubAction)
            m_fieldAction = new ConstructorStubAction(data, input, false) { m_isField = true, m_description = string.Format("Create constructor and fields for '{0}'", data.Name) };
    }

    public override string ToString()
    {
        return m_description;
    }

    /// <summary>
    /// Null on the nested field-creating instance, since its constructor made none.
    /// </summary>
    public override CreateFromUsageAction SubAction
    {
        get { return m_fieldAction; }
    }

    protected override bool Apply(FixItAnalysis analysis, SourceCoordinates loc, ActionState pos)
    {
        // The constructed class is found from the argument-list end offset; an empty target type
        // aborts with an exception.
        ConstructedClassInfo classInfo = input.project.ParserBackend.BuildMethodStub(input.project.MasterTu, input.project.FilePath, pos.ArgumentsEndOffset);
        if (string.IsNullOrEmpty(classInfo.Target.Type))
        {
            throw new Exception("Cannot determine the constructed class");
        }
        ConstructorSource constructorDescription = new ConstructorSource(classInfo, pos, input.project);
        // The field variant first asks for the initializer list and stores it with SetOptions
        // before the stub form opens, so Build passes it to BuildDeclaration; cancelling either
        // dialog returns false.
        if (m_isField)
        {
            using (InitializerListDialog dlg = new InitializerListDialog(classInfo, input.project, constructorDescription.generator.GenerateArgumentNames(classInfo.Members)))
            {
                if (((DisplayHelper)dlg).ShowDialog() != System.Windows.Forms.DialogResult.OK)
                    return false;

                constructorDescription.SetOptions(dlg.Result);
            }
        }

        using (CreateMethodStubForm dlg = new CreateMethodStubForm(constructorDescription, input.project, pos.StartOffset))
        {
            if (((DisplayHelper)dlg).ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Describes a constructor of the target class: its single parameter is the target itself and
    /// no return type is passed to the formatter.
    /// </summary>
    private class ConstructorSource : StubSourceBase
    {
        ConstructedClassInfo m_classInfo;
        public readonly SignatureFormatter2 generator;
        SourceFileSession m_session;
        SignatureFormatter2.SignatureInfo m_options;

        public ConstructorSource(ConstructedClassInfo classInfo, ActionState pos, SourceFileSession session)
        {
            m_classInfo = classInfo;
            generator = new SignatureFormatter2(classInfo.Target.Name, session.ParserBackend.HostInstance);
            m_session = session;
        }

        public StubSignature.Parameter[] Parameters
        {
            // A new one-element array on each call.
            get { return new StubSignature.Parameter[] { m_classInfo.Target }; }
        }

        public StubSignature.Member[] Members
        {
            get { return m_classInfo.Members; }
        }

        public bool IsNonStatic
        {
            get { return false; }
        }

        public MethodFlags Flags
        {
            get { return MethodFlags.Default; }
        }

        public CodeBlock Build(MethodFlags flags, bool preview, string prefix, string suffix)
        {
            // m_options stays null unless the field variant called SetOptions.
            return generator.BuildDeclaration(flags, null, m_classInfo.Members, true, prefix, suffix, m_options);
        }

        /// <summary>
        /// Implemented explicitly, so it is reachable only through a StubSourceBase reference.
        /// </summary>
        KeyValuePair<string[], string[]> StubSourceBase.GetSnippets(string[] lines, string prefix, string suffix)
        {
            return SignatureFormatter.RewriteFunctionHeader(lines, m_classInfo.Target.Name, prefix, suffix, m_session.Host, true);
        }

        internal void SetOptions(SignatureFormatter2.SignatureInfo options)
        {
            m_options = options;
        }
    }
}

/// <summary>
/// Offered when the name has no argument list but is followed by "= ... ;".
/// </summary>
internal class FieldStubAction : CreateFromUsageAction
{
    public FieldStubAction(ActionContext data, ActionInput input)
        : base(data, input)
    {
    }

    public override string ToString()
    {
        return string.Format("Create field/variable stub for '{0}'", this.context.Name);
    }

    protected override bool Apply(FixItAnalysis analysis, SourceCoordinates loc, ActionState pos)
    {
        // Passes the expression and the initializer span each as start offset plus length; span
        // offsets 10 and 15 give length 5.
        FieldSignature field = input.project.ParserBackend.BuildDeclarationStub(input.project.MasterTu, input.project.FilePath, pos.ExpressionStartOffset,
                                                                               pos.ExpressionEndOffset - pos.ExpressionStartOffset, pos.StartOffset,
                                                                               pos.SpanStartOffset, pos.SpanEndOffset - pos.SpanStartOffset);
        using (CreateMethodStubForm dlg = new CreateMethodStubForm(new FieldSource(field, pos, input.project), input.project, pos.StartOffset))
        {
            if (((DisplayHelper)dlg).ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Adapts a field signature to the stub dialog; a field has no members and no function header
    /// to rewrite.
    /// </summary>
    private class FieldSource : StubSourceBase
    {
        FieldSignature m_field;
        ActionState m_pos;
        SourceFileSession m_session;
        SignatureFormatter2 m_formatter;

        public FieldSource(FieldSignature field, ActionState pos, SourceFileSession session)
        {
            m_field = field;
            m_pos = pos;
            m_session = session;
            m_formatter = new SignatureFormatter2(pos.Analysis.Name, session.ParserBackend.HostInstance);
        }

        public StubSignature.Parameter[] Parameters
        {
            get { return m_field.Parameters; }
        }

        public bool IsNonStatic
        {
            get { return (m_field.Flags & StubSignature.SignatureFlags.Static) == 0; }
        }

        public StubSignature.Member[] Members
        {
            // A new empty array on each call.
            get { return new StubSignature.Member[0]; }
        }

        public MethodFlags Flags
        {
            get { return MethodFlags.Default; }
        }

        public CodeBlock Build(MethodFlags flags, bool preview, string prefix, string suffix)
        {
            // Only the field type and suffix are used; flags, preview and prefix are ignored.
            return m_formatter.BuildMethodSignature(m_field.Type, suffix);
        }

        public KeyValuePair<string[], string[]> GetSnippets(string[] lines, string prefix, string suffix)
        {
            // Lines pass through unchanged, with no second snippet.
            return new KeyValuePair<string[], string[]>(lines, null);
        }
    }
}
