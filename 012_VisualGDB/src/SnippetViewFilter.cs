/*
 * Routes editor commands for one code window to an adornment manager, snippet expansion sessions
 * and a single-file build host when these are present, and falls back to the base ViewFilter
 * otherwise. HandlePreExec intercepts Return, Tab, typed characters and clipboard commands before
 * they run. QueryCommandStatus and ExecCommand enable and run the extra commands. ExecCommand
 * records each command in the parse queue, and HandlePostExec takes the actions queued during that
 * command, replays them as new commands, reformats pasted text and applies a pending reformat. The
 * nested ExpansionSession is the IVsExpansionClient for the current snippet, held in
 * expansionSession and disposed on Close.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.VCProjectEngine;
using GalleRio;

partial class SnippetViewFilter : Microsoft.VisualStudio.Package.ViewFilter
{
    /// <summary>
    /// The manager's Source cast to CodeSource, so it is null when the source is of another type;
    /// IsOwnCommandSet is the one member that guards against null here.
    /// </summary>
    readonly CodeSource source;
    static readonly Guid CodeMapCommandSet = new Guid("{ddc7e0df-a9f6-4a8b-b7f0-7951e11d8386}");
    /// <summary>
    /// When true, typing a brace or parenthesis over a selection wraps or unwraps it through
    /// TrySurroundSelection instead of replacing the selection.
    /// </summary>
    bool surroundSelectionWithBraces;
    /// <summary>
    /// Loaded lazily by IsOwnCommandSet from the adornment manager; Guid.Empty means it has not
    /// been loaded yet.
    /// </summary>
    Guid ownCommandSet;
    const int CodeMapCommandId = 22036;
    /// <summary>
    /// Set the first time status is queried for the CodeMapCommandSet command; from then on the
    /// code-map command in the own command set reports 0 unless ForceRefresh is set.
    /// </summary>
    bool codeMapStatusQueried;
    /// <summary>
    /// The value returned to the shell when a command is both supported and enabled.
    /// </summary>
    const int CommandSupportedAndEnabled = 3;
    static readonly Guid ClipboardCommandSet = new Guid("{F00DE030-FB9B-4109-98B3-532608627B59}");
    public SnippetViewFilter(Microsoft.VisualStudio.Package.CodeWindowManager manager, IVsTextView view, bool surroundSelectionWithBraces): base(manager, view)
    {
        this.surroundSelectionWithBraces = surroundSelectionWithBraces;
        // The cast yields null rather than throwing when the manager's source is not a CodeSource.
        source = manager.Source as CodeSource;
    }

    static void Swap(ref int first, ref int second)
    {
        int temp = first;
        first = second;
        second = temp;
    }

    /// <summary>
    /// The command group comes from the GUID attribute of the enum type, and the id comes from the
    /// enum value. For example, VSStd97CmdID.Paste sends group typeof(VSStd97CmdID).GUID with id
    /// (uint)Paste. It goes through this filter's own ExecCommand, so the interceptions below apply
    /// to replayed commands as well.
    /// </summary>
    void SendCommand<T>(T command, Nullable<IntPtr> input = default)
    {
        Guid commandGroup = typeof(T).GUID;
        uint commandId = Convert.ToUInt32(command);
        ExecCommand(ref commandGroup, commandId, 0u, input.HasValue ? input.GetValueOrDefault() : IntPtr.Zero, IntPtr.Zero);
    }

    /// <summary>
    /// Handed to TryHandleClipboardCommand as a callback, so the adornment manager can run an
    /// ordinary paste through this filter when it chooses to.
    /// </summary>
    void PasteFromClipboard()
    {
        SendCommand(VSConstants.VSStd97CmdID.Paste);
    }

    public override void OnSetFocus(IVsTextView view)
    {
        base.OnSetFocus(view);
        AdornmentManager adornments = source.Host.SourceFileExtension;
        if (adornments != null)
        {
            adornments.OnViewFocused(view);
        }
    }

    /// <summary>
    /// Inserts the pending edit's text as snippet XML over the edit's span through a new expansion
    /// session. It does nothing when adornments are missing, the edit is null or the buffer does
    /// not implement IVsExpansion.
    /// </summary>
    void ApplyPendingReformat(CodeSource.ReformatEdit edit)
    {
        IVsTextLines buffer;
        AdornmentManager adornments = source.Host.SourceFileExtension;
        TextView.GetBuffer(out buffer);
        if (adornments != null && edit != null && buffer is IVsExpansion)
        {
            expansionSession = new ExpansionSession(source, TextView, buffer as IVsExpansion, adornments.GetSnippetLanguage(), edit.Span, false);
            expansionSession.InsertSnippet(edit.Text);
        }
    }

    /// <summary>
    /// Returning true marks the command as handled and skips the base handler. Return first ends an
    /// active expansion. Tab and Shift+Tab move between snippet fields, and Tab with a chosen
    /// snippet pending inserts it. The handled flag that adornments set during Return or typing is
    /// checked only at the end, after the other checks have had their chance.
    /// </summary>
    public override bool HandlePreExec(ref Guid guidCmdGroup, uint nCmdId, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
    {
        bool handled = false;
        AdornmentManager adornments = source.Host.SourceFileExtension;
        if (guidCmdGroup == VSConstants.VSStd2K)
        {
            if (nCmdId == (uint)VSConstants.VSStd2KCmdID.RETURN)
            {
                // While a snippet session is live, Return ends it without leaving the caret in
                // place (EndSession(false)) and is consumed, so no newline is typed.
                if (expansionSession != null && expansionSession.CancelExpansion())
                {
                    return true;
                }
                if (adornments != null)
                {
                    // The adornment manager may set handled here. That is not checked until the
                    // end of the method, so the Tab checks and the typed-character block still run
                    // first.
                    adornments.BeforeTypeChar(TextView, '\n', source, ref handled);
                }
            }
            if (expansionSession != null)
            {
                if (nCmdId == (uint)VSConstants.VSStd2KCmdID.TAB || nCmdId == (uint)VSConstants.VSStd2KCmdID.BACKTAB)
                {
                    // NavigateField returns false when the session has ended, so Tab then falls
                    // through to the pending-snippet check and then to the base handler.
                    if (expansionSession.NavigateField(nCmdId == (uint)VSConstants.VSStd2KCmdID.BACKTAB))
                    {
                        return true;
                    }
                }
            }
            // A non-null path means a snippet has been chosen and is waiting to be inserted. Tab
            // inserts it over source.ExpansionSpan through a fresh session. CurrentExpansion is
            // then reset, so the next Tab does not insert it again.
            if (source.CurrentExpansion.path != null && nCmdId == (uint)VSConstants.VSStd2KCmdID.TAB && adornments != null)
            {
                if (expansionSession != null)
                {
                    expansionSession.Dispose();
                }
                IVsTextLines buffer;
                TextView.GetBuffer(out buffer);
                if (buffer is IVsExpansion)
                {
                    VsExpansion pendingExpansion = source.CurrentExpansion;
                    expansionSession = new ExpansionSession(source, TextView, buffer as IVsExpansion, adornments.GetSnippetLanguage(), source.ExpansionSpan, false);
                    expansionSession.OnItemChosen(pendingExpansion.title, pendingExpansion.path);
                    source.CurrentExpansion = default(VsExpansion);
                    return true;
                }
            }
        }
        else if (guidCmdGroup == typeof(VSConstants.VSStd97CmdID).GUID && nCmdId == 655u || guidCmdGroup == ClipboardCommandSet && nCmdId == 1u)
        {
            if (adornments != null && adornments.TryHandleClipboardCommand(TextView, source, new System.Threading.ThreadStart(PasteFromClipboard)))
            {
                return true;
            }
        }
        // Any exception from converting the VARIANT or from the adornment and surround calls is
        // swallowed, and processing continues to the handled check and the base handler.
        try
        {
            if (guidCmdGroup == VSConstants.VSStd2K && nCmdId == (uint)VSConstants.VSStd2KCmdID.TYPECHAR)
            {
                // For TYPECHAR, pvaIn points to a VARIANT that holds the typed character.
                object variant = Marshal.GetObjectForNativeVariant(pvaIn);
                char typedChar = Convert.ToChar(variant);
                if (adornments != null)
                {
                    adornments.BeforeTypeChar(TextView, typedChar, source, ref handled);
                }
                // Surrounding runs after BeforeTypeChar. If it declines but the adornment manager
                // set handled, the check below still consumes the character.
                if (surroundSelectionWithBraces && TrySurroundSelection(typedChar))
                {
                    return true;
                }
            }
            else if (guidCmdGroup == VSConstants.VSStd2K && nCmdId == (uint)VSConstants.VSStd2KCmdID.COMPLETEWORD && source.IsTypingSuppressed)
            {
                // Returns false without consulting the base pre-exec handler when COMPLETEWORD
                // arrives while typing is suppressed.
                return false;
            }
        }
        catch
        {
        }
        if (handled)
        {
            return true;
        }
        return base.HandlePreExec(ref guidCmdGroup, nCmdId, nCmdexecopt, pvaIn, pvaOut);
    }

    /// <summary>
    /// Pairs the hierarchy and item id of the open document so commands can be forwarded to the
    /// project system. The default value has a null hierarchy: it reports 0 status and a failure
    /// code for Exec.
    /// </summary>
    struct HierarchyCommandTarget
    {
        public IVsUIHierarchy hierarchy;
        public uint itemId;
        public int QueryStatus(ref Guid commandGroup, uint commandId)
        {
            if (hierarchy == null)
            {
                return 0;
            }
            // Queries a single command; on success the flags the hierarchy writes back into cmdf
            // are returned as the status.
            OLECMD[] commands = new OLECMD[] { new OLECMD() { cmdID = commandId } };
            int result = hierarchy.QueryStatusCommand(itemId, ref commandGroup, 1u, commands, IntPtr.Zero);
            if (ErrorHandler.Succeeded(result))
            {
                return (int)commands[0].cmdf;
            }
            return 0;
        }

        public int Exec(ref Guid commandGroup, uint commandId)
        {
            if (hierarchy == null)
            {
                return -2147467259;
            }
            return hierarchy.ExecCommand(itemId, ref commandGroup, commandId, 0u, IntPtr.Zero, IntPtr.Zero);
        }
    }

    /// <summary>
    /// Finds the document through the code logical view. When it is not open, the default target is
    /// returned, and its null hierarchy turns both calls into no-ops.
    /// </summary>
    HierarchyCommandTarget GetHierarchyCommandTarget()
    {
        IVsUIHierarchy hierarchy;
        uint itemId;
        IVsWindowFrame frame;
        if (VsShellUtilities.IsDocumentOpen(source.LanguageService.Site, source.GetFilePath(), VSConstants.LOGVIEWID_Code, out hierarchy, out itemId, out frame))
        {
            return new HierarchyCommandTarget() { hierarchy = hierarchy, itemId = itemId };
        }
        HierarchyCommandTarget target;
        target = default(HierarchyCommandTarget);
        return target;
    }

    /// <summary>
    /// The checks run in order and the first match returns. Anything unmatched reaches the base
    /// handler. The ids mirror those that ExecCommand handles, so a command shown as enabled here
    /// has a matching branch there.
    /// </summary>
    protected override int QueryCommandStatus(ref Guid guidCmdGroup, uint nCmdId)
    {
        AdornmentManager adornments = source.Host.SourceFileExtension;
        if (guidCmdGroup == new Guid("6cd672f5-9c1a-11d1-ade3-00c04fb6be4c") && nCmdId == 35113u && adornments != null && adornments.IsActionAvailable(EditorAction.SwitchHeader, TextView, source))
        {
            return CommandSupportedAndEnabled;
        }
        if (guidCmdGroup == VSConstants.VSStd2K)
        {
            if (nCmdId == 138u && adornments != null && adornments.IsActionAvailable(EditorAction.Navigate, TextView, source))
            {
                return CommandSupportedAndEnabled;
            }
            // Ids 150 and 133 are reported enabled even without adornments, although ExecCommand
            // collapses regions for 133 only when adornments exist.
            if (nCmdId == 150u)
            {
                return CommandSupportedAndEnabled;
            }
            // Insert Snippet (323) and Surround With (1561) are enabled only when the adornment
            // manager reports a non-empty snippet language, which ExecCommand needs to open the
            // insertion UI.
            if (nCmdId == 323u || nCmdId == 1561u)
            {
                if (adornments != null && adornments.GetSnippetLanguage() != Guid.Empty)
                {
                    return CommandSupportedAndEnabled;
                }
            }
            if (nCmdId == 1550u && adornments != null && adornments.IsActionAvailable(EditorAction.Comment, TextView, source))
            {
                return CommandSupportedAndEnabled;
            }
            if (nCmdId == 133u)
            {
                return CommandSupportedAndEnabled;
            }
            // When a build host exists but cannot build this file, control falls through to the
            // later checks and then to the base handler. When there is no build host, the status
            // comes from the hierarchy of the open document.
            if (nCmdId == 350u)
            {
                string filePath = Source.GetFilePath();
                object extensibilityObject = (source.LanguageService as DravidorLanguageService).GetDocumentExtensibilityObject(filePath);
                SingleFileBuildHost buildHost = extensibilityObject as SingleFileBuildHost;
                if (buildHost != null)
                {
                    if (buildHost.CanBuildSingleFile(filePath, default(VisualGDB.ProjectEngine.SingleFileBuildMode)))
                    {
                        return CommandSupportedAndEnabled;
                    }
                }
                else
                {
                    return GetHierarchyCommandTarget().QueryStatus(ref guidCmdGroup, nCmdId);
                }
            }
        }
        else if (IsOwnCommandSet(guidCmdGroup))
        {
            // Sequence is the id of the code-map command inside the own command set, and 0 means
            // no id is assigned. Once the CodeMapCommandSet status has been queried, this entry
            // reports 0 unless ForceRefresh is set.
            int codeMapCommand = (Source.LanguageService as DravidorLanguageService).Sequence;
            if (codeMapCommand != 0 && (int)nCmdId == codeMapCommand)
            {
                if (codeMapStatusQueried && !(Source.LanguageService as DravidorLanguageService).ForceRefresh)
                {
                    return 0;
                }
                if (adornments != null && adornments.IsActionAvailable(EditorAction.ShowCodeMap, TextView, source))
                {
                    return CommandSupportedAndEnabled;
                }
                return 0;
            }
            // Every other id in the own set is answered by the adornment manager; without one,
            // control falls through.
            if (adornments != null)
            {
                return adornments.QueryOwnCommandStatus(TextView, source, nCmdId);
            }
        }
        if (guidCmdGroup == CodeMapCommandSet && nCmdId == CodeMapCommandId)
        {
            // The flag is set whether or not the code map is available.
            codeMapStatusQueried = true;
            if (adornments != null && adornments.IsActionAvailable(EditorAction.ShowCodeMap, TextView, source))
            {
                return CommandSupportedAndEnabled;
            }
        }
        else if (guidCmdGroup == typeof(VSConstants.VSStd97CmdID).GUID)
        {
            if (nCmdId == 1915u)
            {
                return CommandSupportedAndEnabled;
            }
            if (nCmdId == 1107u)
            {
                // For id 1107, a failure code is returned in place of status flags.
                return -2147467259;
            }
        }
        // The paste id 655 is enabled whenever adornments exist, which matches the clipboard
        // interception in HandlePreExec.
        if (guidCmdGroup == typeof(VSConstants.VSStd97CmdID).GUID && nCmdId == 655u && adornments != null)
        {
            return CommandSupportedAndEnabled;
        }
        return base.QueryCommandStatus(ref guidCmdGroup, nCmdId);
    }

    IVsExpansionManager expansionManager;
    /// <summary>
    /// Fetched on first use from the text manager service. If the service is unavailable, null is
    /// returned and the lookup is tried again on the next access.
    /// </summary>
    IVsExpansionManager ExpansionManager
    {
        get
        {
            if (expansionManager == null)
            {
                IVsTextManager2 textManager = source.LanguageService.GetService(typeof(SVsTextManager)) as IVsTextManager2;
                if (textManager == null)
                {
                    return null;
                }
                textManager.GetExpansionManager(out expansionManager);
            }
            return expansionManager;
        }
    }

    /// <summary>
    /// Runs the command inside a parse-queue scope built from its arguments; HandlePostExec later
    /// takes the actions queued during that scope. Undo and Redo raise the language service's Depth
    /// for their duration, and the finally block lowers it again.
    /// </summary>
    protected override int ExecCommand(ref Guid guidCmdGroup, uint nCmdId, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
    {
        using (source.ParseQueue.PushScope(guidCmdGroup, nCmdId, nCmdexecopt, pvaIn, pvaOut))
        {
            bool depthIncreased = false;
            if (guidCmdGroup == typeof(VSConstants.VSStd97CmdID).GUID)
            {
                if (nCmdId == (uint)VSConstants.VSStd97CmdID.Undo || nCmdId == (uint)VSConstants.VSStd97CmdID.Redo)
                {
                    depthIncreased = true;
                    (Source.LanguageService as DravidorLanguageService).Depth++;
                }
            }
            AdornmentManager adornments = source.Host.SourceFileExtension;
            if (adornments != null && guidCmdGroup == new Guid("6cd672f5-9c1a-11d1-ade3-00c04fb6be4c") && nCmdId == 35113u)
            {
                adornments.ExecuteAction(EditorAction.SwitchHeader, TextView, source, null);
                return 0;
            }
            if (guidCmdGroup == VSConstants.VSStd2K && nCmdId == 138u && adornments != null)
            {
                adornments.ExecuteAction(EditorAction.Navigate, TextView, source, null);
                return 0;
            }
            if (guidCmdGroup == VSConstants.VSStd2K && nCmdId == 133u && adornments != null)
            {
                (Source as CodeSource).CollapseRegions();
                return 0;
            }
            if (guidCmdGroup == VSConstants.VSStd2K && nCmdId == 1550u && adornments != null)
            {
                adornments.ExecuteAction(EditorAction.Comment, TextView, source, null);
                return 0;
            }
            uint codeMapCommand;
            // Builds the current file through the build host when one exists; otherwise the
            // command is forwarded to the document's hierarchy.
            if (guidCmdGroup == VSConstants.VSStd2K && nCmdId == 350u)
            {
                string filePath = Source.GetFilePath();
                object extensibilityObject = (source.LanguageService as DravidorLanguageService).GetDocumentExtensibilityObject(filePath);
                SingleFileBuildHost buildHost = extensibilityObject as SingleFileBuildHost;
                if (buildHost != null)
                {
                    buildHost.BuildSingleFile(filePath, default(VisualGDB.ProjectEngine.SingleFileBuildMode));
                    return 0;
                }
                return GetHierarchyCommandTarget().Exec(ref guidCmdGroup, nCmdId);
            }
            if (guidCmdGroup == VSConstants.VSStd2K)
            {
                // Opens the snippet picker: 1561 opens it in surround mode and 323 in insert mode.
                // The previous session is disposed, and the new one covers the current selection.
                // The shell then calls OnItemChosen on that session. This branch does not return,
                // so the command continues to the code-map check and the base handler.
                if (nCmdId == 323u || nCmdId == 1561u)
                {
                    if (adornments != null)
                    {
                        Guid snippetLanguage = adornments.GetSnippetLanguage();
                        if (snippetLanguage != Guid.Empty)
                        {
                            IVsTextLines buffer;
                            TextView.GetBuffer(out buffer);
                            TextSpan[] selection = new TextSpan[1];
                            // The selection span is the area the snippet replaces or surrounds.
                            if (ErrorHandler.Succeeded(TextView.GetSelectionSpan(selection)) && buffer is IVsExpansion && ExpansionManager != null)
                            {
                                if (expansionSession != null)
                                {
                                    expansionSession.Dispose();
                                }
                                bool surround = nCmdId == 1561u;
                                expansionSession = new ExpansionSession(source, TextView, buffer as IVsExpansion, snippetLanguage, selection[0], surround);
                                ExpansionManager.InvokeInsertionUI(TextView, expansionSession, snippetLanguage, null, 0, 0, null, 0, 0, surround ? "Surround With" : "Insert Snippet", null);
                            }
                        }
                    }
                }
            }
            codeMapCommand = (uint)(Source.LanguageService as DravidorLanguageService).Sequence;
            // The right-hand test compares against the cached ownCommandSet field directly, so it
            // matches only after IsOwnCommandSet has loaded that field.
            if (guidCmdGroup == CodeMapCommandSet && nCmdId == CodeMapCommandId || (guidCmdGroup == ownCommandSet && codeMapCommand != 0u && nCmdId == codeMapCommand))
            {
                if (adornments != null)
                {
                    // The code map is shown only when the language service has a provider;
                    // otherwise the command falls through.
                    ICodeMapProvider codeMapProvider = (source.LanguageService as DravidorLanguageService).codeMapProvider;
                    if (codeMapProvider != null)
                    {
                        adornments.ExecuteAction(EditorAction.ShowCodeMap, TextView, source, codeMapProvider);
                        return 0;
                    }
                }
            }
            try
            {
                // Commands in the own set are run by the adornment manager and its result is
                // returned; without adornments they reach the base handler.
                if (IsOwnCommandSet(guidCmdGroup))
                {
                    if (adornments != null)
                    {
                        return adornments.ExecuteOwnCommand(TextView, source, nCmdId, nCmdexecopt, pvaIn, pvaOut);
                    }
                }
                else if (guidCmdGroup == typeof(VSConstants.VSStd97CmdID).GUID && nCmdId == 1915u)
                {
                    // Id 1915 is recorded and logged through HandleGoto. The base handler still
                    // runs afterwards.
                    HandleGoto((VSConstants.VSStd97CmdID)nCmdId);
                }
                if (guidCmdGroup == typeof(VSConstants.VSStd97CmdID).GUID)
                {
                    // Copy and Cut are wrapped in BeforeCopy and AfterCopy calls. copyState passes
                    // whatever BeforeCopy produced on to AfterCopy. If the base command throws,
                    // AfterCopy does not run.
                    if (nCmdId == (uint)VSConstants.VSStd97CmdID.Copy || nCmdId == (uint)VSConstants.VSStd97CmdID.Cut)
                    {
                        object copyState = null;
                        if (adornments != null)
                        {
                            adornments.BeforeCopy(TextView, Source as EditableBuffer, out copyState);
                        }
                        int result = base.ExecCommand(ref guidCmdGroup, nCmdId, nCmdexecopt, pvaIn, pvaOut);
                        if (adornments != null)
                        {
                            adornments.AfterCopy(TextView, Source as EditableBuffer, copyState);
                        }
                        return result;
                    }
                }
                return base.ExecCommand(ref guidCmdGroup, nCmdId, nCmdexecopt, pvaIn, pvaOut);
            }
            finally
            {
                // Lowers Depth whichever way the try block exits, so it stays balanced with the
                // increment above.
                if (depthIncreased)
                {
                    (Source.LanguageService as DravidorLanguageService).Depth--;
                }
            }
        }
    }

    /// <summary>
    /// Loads the own command-set GUID once from the adornment manager. When no manager is
    /// available, it returns false and tries again on the next call.
    /// </summary>
    bool IsOwnCommandSet(Guid commandGroup)
    {
        if (ownCommandSet == Guid.Empty)
        {
            AdornmentManager adornments = source?.Host?.SourceFileExtension;
            if (adornments == null)
            {
                return false;
            }
            ownCommandSet = adornments.GetCommandSetGuid();
        }
        return commandGroup == ownCommandSet;
    }

    /// <summary>
    /// Replays actions queued while the command ran: a pending character as TYPECHAR, then a
    /// newline as RETURN, then parameter info. Each is sent through ExecCommand, so it passes
    /// through the same interceptions. SkipDefault returns early, which also skips the base
    /// post-exec, the Return and paste handling and the pending reformat.
    /// </summary>
    public override void HandlePostExec(ref Guid guidCmdGroup, uint nCmdId, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut, bool bufferWasChanged)
    {
        ParseTracker.PostCommandActions actions = source.ParseQueue.TakePendingActions();
        if (actions != null)
        {
            if (actions.PendingChar != 0)
            {
                using (NativeVariantBuffer variant = new NativeVariantBuffer())
                {
                    // The character is written into a native VARIANT, which stays alive until the
                    // send returns and is then released by the using block.
                    Marshal.GetNativeVariantForObject(actions.PendingChar, variant.Handle);
                    SendCommand(VSConstants.VSStd2KCmdID.TYPECHAR, new Nullable<IntPtr>(variant.Handle));
                }
            }
            if (actions.Flags.InsertNewLine)
            {
                SendCommand(VSConstants.VSStd2KCmdID.RETURN);
            }
            if (actions.ShowParameterInfo)
            {
                SendCommand(VSConstants.VSStd2KCmdID.PARAMINFO);
            }
            if (actions.Flags.SkipDefault)
            {
                return;
            }
        }
        base.HandlePostExec(ref guidCmdGroup, nCmdId, nCmdexecopt, pvaIn, pvaOut, bufferWasChanged);
        if (guidCmdGroup == VSConstants.VSStd2K && nCmdId == (uint)VSConstants.VSStd2KCmdID.RETURN)
        {
            AdornmentManager adornments = source.Host.SourceFileExtension;
            if (adornments != null)
            {
                // Pairs with the BeforeTypeChar('\n') call made in HandlePreExec for Return.
                adornments.AfterTypeChar(TextView, '\n', source);
            }
        }
        else if (guidCmdGroup == VSConstants.VSStd2K && nCmdId == (uint)VSConstants.VSStd2KCmdID.PASTE || guidCmdGroup == VSConstants.GUID_VSStandardCommandSet97 && nCmdId == (uint)VSConstants.VSStd97CmdID.Paste)
        {
            TextLineChange[] changes = source.LineChanges;
            if (changes != null && changes.Length != 0)
            {
                AdornmentManager adornments = source.Host.SourceFileExtension;
                if (adornments != null)
                {
                    IEnumerable<KeyValuePair<TextSpan, string>> edits;
                    Nullable<SourceRange> caretRange;
                    edits = adornments.ComputeFormattingEdits(TextView, source, new TextSpan() { iStartLine = changes[0].iStartLine, iStartIndex = changes[0].iStartIndex, iEndLine = changes[0].iNewEndLine, iEndIndex = changes[0].iNewEndIndex }, FormatOptions.Default, out caretRange);
                    if (edits != null)
                    {
                        source.ApplyTextEdits(edits, TextView, caretRange);
                    }
                }
            }
        }
        // A pending reformat is cleared before it is applied, so later commands do not apply it
        // again, even when applying it throws.
        if (source.PendingReformat != null)
        {
            CodeSource.ReformatEdit edit = source.PendingReformat;
            source.PendingReformat = null;
            ApplyPendingReformat(edit);
        }
    }

    /// <summary>
    /// Typing an opening brace or parenthesis over a selection wraps the selection. Typing the
    /// matching closing one unwraps a selection that starts and ends with that pair. Returning
    /// false lets the character be typed normally. For example, selecting "a+b" in columns 4-7 and
    /// typing '(' gives "(a+b)" in columns 4-9, with the selection kept over it.
    /// </summary>
    bool TrySurroundSelection(char typedChar)
    {
        char openingBrace = '\0';
        char closingBrace = '\0';
        bool adding;
        switch (typedChar)
        {
        case '{':
            openingBrace = '{';
            closingBrace = '}';
            adding = true;
            break;
        case '}':
            openingBrace = '{';
            closingBrace = '}';
            adding = false;
            break;
        case '(':
            openingBrace = '(';
            closingBrace = ')';
            adding = true;
            break;
        case ')':
            openingBrace = '(';
            closingBrace = ')';
            adding = false;
            break;
        default:
            return false;
        }
        int startLine, startColumn, endLine, endColumn;
        bool reversed = false;
        ErrorHandler.ThrowOnFailure(TextView.GetSelection(out startLine, out startColumn, out endLine, out endColumn));
        // With an empty selection, the method declines and the character is typed normally.
        if (startLine == endLine && startColumn == endColumn)
        {
            return false;
        }
        string text;
        // A selection spanning several lines that holds only line breaks is not wrapped. If the
        // selected text comes back null, the method carries on.
        if (startLine != endLine && ErrorHandler.Succeeded(TextView.GetSelectedText(out text)))
        {
            if (text?.Trim('\r', '\n') == "")
            {
                return false;
            }
        }
        // The selection may run backwards, with its anchor after its end. The points are put in
        // order for ReplaceLines, and reversed records that so the original direction is restored
        // before SetSelection.
        if (startLine > endLine || (startLine == endLine && startColumn > endColumn))
        {
            Swap(ref startLine, ref endLine);
            Swap(ref startColumn, ref endColumn);
            reversed = true;
        }
        ErrorHandler.ThrowOnFailure(TextView.GetSelectedText(out text));
        if (adding)
        {
            text = openingBrace.ToString() + text + closingBrace.ToString();
        }
        else if (text.Length >= 2 && text[0] == openingBrace && text[text.Length - 1] == closingBrace)
        {
            text = text.Substring(1, text.Length - 2);
        }
        else
        {
            return false;
        }
        IVsTextLines buffer;
        ErrorHandler.ThrowOnFailure(TextView.GetBuffer(out buffer));
        TextSpan[] changedSpan = new TextSpan[1];
        // The BSTR is freed in the finally block even when ReplaceLines fails.
        IntPtr textPointer = Marshal.StringToBSTR(text);
        try
        {
            ErrorHandler.ThrowOnFailure(buffer.ReplaceLines(startLine, startColumn, endLine, endColumn, textPointer, text.Length, changedSpan));
        }
        finally
        {
            Marshal.FreeBSTR(textPointer);
        }
        if (adding)
        {
            // On a single line, the end moves by both added or removed characters. When the
            // selection spans lines, only the closing character is on the end line, so it moves by
            // one. For example, unwrapping "(a+b)" at columns 4-9 leaves the end at 7.
            endColumn += (startLine == endLine) ? 2 : 1;
        }
        else
        {
            endColumn -= (startLine == endLine) ? 2 : 1;
        }
        if (reversed)
        {
            Swap(ref startLine, ref endLine);
            Swap(ref startColumn, ref endColumn);
        }
        ErrorHandler.ThrowOnFailure(TextView.SetSelection(startLine, startColumn, endLine, endColumn));
        return true;
    }

    /// <summary>
    /// Records the goto command on the CodeSource and logs it before the base handler runs.
    /// </summary>
    public override void HandleGoto(VSConstants.VSStd97CmdID cmd)
    {
        if (Source is CodeSource)
        {
            (Source as CodeSource).LastCommand = cmd;
        }
        if (Source.LanguageService is DravidorLanguageService)
        {
            (Source.LanguageService as DravidorLanguageService).Wrapper.LogEvent("GoTo request: " + cmd.ToString());
        }
        base.HandleGoto(cmd);
    }

    public override void OnChangeCaretLine(IVsTextView view, int line, int column)
    {
        base.OnChangeCaretLine(view, line, column);
        AdornmentManager adornments = source.Host.SourceFileExtension;
        if (adornments != null)
        {
            adornments.OnCaretLineChanged(view, source, line);
        }
        // Called after the adornment notification, once the base caret handling is done.
        source.OnCmdFilter(view);
    }

    /// <summary>
    /// When flag 8 is set, the adornment manager supplies the word range, which is used only if it
    /// is valid and contains the position. Without adornments, the wrapper finds word bounds within
    /// the text of that line. If both fail, the base result is used.
    /// </summary>
    public override int GetWordExtent(int line, int index, uint flags, TextSpan[] span)
    {
        if ((flags & 8u) != 0u)
        {
            AdornmentManager adornments = source.Host.SourceFileExtension;
            if (adornments != null)
            {
                ZalmeZa.SourceCoordinates position = new ZalmeZa.SourceCoordinates(line, index);
                SourceRange range = adornments.GetWordRange(TextView, source, position);
                if (range.IsValid() && range.Contains(position))
                {
                    span[0] = range.ToTextSpanFromRange();
                    return 0;
                }
            }
            else
            {
                // The result is null when the language service is not a DravidorLanguageService or
                // its wrapper does not provide word boundaries.
                WordBoundaryProvider wordProvider = ((object)(source.LanguageService as DravidorLanguageService)?.Wrapper) as WordBoundaryProvider;
                int wordStart, wordEnd;
                if (wordProvider != null && wordProvider.TryFindWordBounds(source.GetLine(line), index, out wordStart, out wordEnd))
                {
                    span[0] = new TextSpan() { iStartLine = line, iEndLine = line, iStartIndex = wordStart, iEndIndex = wordEnd };
                    return 0;
                }
            }
        }
        return base.GetWordExtent(line, index, flags, span);
    }

    /// <summary>
    /// When adornments exist, the source's auto-indent replaces the base smart indent.
    /// </summary>
    public override bool HandleSmartIndent()
    {
        AdornmentManager adornments = source.Host.SourceFileExtension;
        if (adornments == null)
        {
            return base.HandleSmartIndent();
        }
        return source.ApplyAutoIndent(TextView);
    }

    public override bool CanReformat()
    {
        return true;
    }

    /// <summary>
    /// Disposing the session ends any live expansion and leaves the caret in place.
    /// </summary>
    public override void Close()
    {
        base.Close();
        if (expansionSession != null)
        {
            expansionSession.Dispose();
            expansionSession = null;
        }
    }

    /// <summary>
    /// When debugging and a word extent is found, the method returns a non-error code with empty
    /// text, and GetWordExtent has already rewritten span[0] to that word. A source that needs a
    /// reparse, or a cancelled quick-info parse, returns a failure code instead. All other cases go
    /// to the base handler.
    /// </summary>
    public override int GetDataTipText(TextSpan[] span, out string text)
    {
        if (source.LanguageService.IsDebugging && span != null && span.Length >= 1 && ErrorHandler.Succeeded(GetWordExtent(span[0].iStartLine, span[0].iStartIndex, 8u, span)))
        {
            text = "";
            return 282625;
        }
        if (source.NeedsReparse)
        {
            text = "";
            return -2147467259;
        }
        DravidorLanguageService languageService = source.LanguageService as DravidorLanguageService;
        if (languageService != null && languageService.Wrapper.ShouldCancelParse(Dravidor.LanguageServices.Interfaces.ParseReasonWrapper.QuickInfo))
        {
            text = null;
            return -2147467260;
        }
        return base.GetDataTipText(span, out text);
    }

    private partial class ExpansionSession : IVsExpansionClient, IDisposable
    {
        /// <summary>
        /// The expansion, language, span and surround mode are fixed at construction. session is
        /// the live expansion: the insert calls set it, and EndExpansion or EndSession clear it.
        /// </summary>
        readonly IVsExpansion expansion;
        readonly Guid languageGuid;
        readonly TextSpan span;
        IVsExpansionSession session;
        CodeSource source;
        IVsTextView view;
        readonly bool surround;
        /// <summary>
        /// Text under the span, captured before a surround insertion and put back at the snippet's
        /// end marker afterwards.
        /// </summary>
        string selectedText;
        bool insertingSnippet;
        public ExpansionSession(CodeSource source, IVsTextView view, IVsExpansion expansion, Guid languageGuid, TextSpan span, bool surround)
        {
            this.expansion = expansion;
            this.languageGuid = languageGuid;
            this.source = source;
            this.view = view;
            this.span = span;
            this.surround = surround;
        }

        /// <summary>
        /// The shell calls this when an expansion finishes. Clearing session makes NavigateField
        /// and CancelExpansion return false, so Tab and Return go back to normal handling.
        /// </summary>
        public int EndExpansion()
        {
            session = null;
            return 0;
        }

        /// <summary>
        /// Formats only the first span, with snippet formatting options, and applies the resulting
        /// edits through the source.
        /// </summary>
        public int FormatSpan(IVsTextLines buffer, TextSpan[] spans)
        {
            AdornmentManager adornments = source.Host.SourceFileExtension;
            if (adornments != null)
            {
                IEnumerable<KeyValuePair<TextSpan, string>> edits;
                Nullable<SourceRange> caretRange;
                edits = adornments.ComputeFormattingEdits(view, source, spans[0], FormatOptions.Snippet, out caretRange);
                if (edits != null)
                {
                    source.ApplyTextEdits(edits, view, caretRange);
                }
            }
            return 0;
        }

        /// <summary>
        /// No custom expansion functions are provided, and every snippet kind and type is accepted.
        /// </summary>
        public int GetExpansionFunction(MSXML.IXMLDOMNode functionNode, string fieldName, out IVsExpansionFunction function)
        {
            function = null;
            return 0;
        }

        public int IsValidKind(IVsTextLines buffer, TextSpan[] spans, string kind, out int isValid)
        {
            isValid = 1;
            return 0;
        }

        public int IsValidType(IVsTextLines buffer, TextSpan[] spans, string[] types, int typeCount, out int isValid)
        {
            isValid = 1;
            return 0;
        }

        /// <summary>
        /// In surround mode, the snippet's end marker span is replaced with the saved selection
        /// text, and then the changed span is formatted.
        /// </summary>
        public int OnAfterInsertion(IVsExpansionSession insertedSession)
        {
            if (surround && selectedText != null)
            {
                TextSpan[] endSpan = new TextSpan[1];
                IVsTextLines buffer;
                if (ErrorHandler.Succeeded(insertedSession.GetEndSpan(endSpan)) && ErrorHandler.Succeeded(view.GetBuffer(out buffer)))
                {
                    IntPtr textPointer = Marshal.StringToBSTR(selectedText);
                    TextSpan[] changedSpan = new TextSpan[1];
                    TextSpan target = endSpan[0];
                    int result = buffer.ReplaceLines(target.iStartLine, target.iStartIndex, target.iEndLine, target.iEndIndex, textPointer, selectedText.Length, changedSpan);
                    Marshal.FreeBSTR(textPointer);
                    if (ErrorHandler.Succeeded(result))
                    {
                        FormatSpan(buffer, changedSpan);
                    }
                }
            }
            return 0;
        }

        public int OnBeforeInsertion(IVsExpansionSession insertedSession)
        {
            return 0;
        }

        /// <summary>
        /// Ends any live session, leaving the caret in place, before a new insertion. In surround
        /// mode it then saves the span's text before the snippet replaces it.
        /// </summary>
        void PrepareInsertion()
        {
            EndSession(true);
            if (surround)
            {
                view.GetTextStream(span.iStartLine, span.iStartIndex, span.iEndLine, span.iEndIndex, out selectedText);
            }
        }

        /// <summary>
        /// Called by the insertion UI that ExecCommand opens, or directly by the pending-snippet
        /// Tab path in HandlePreExec. The HRESULT from the insert is returned.
        /// </summary>
        public int OnItemChosen(string title, string path)
        {
            PrepareInsertion();
            return expansion.InsertNamedExpansion(title, path, span, this, languageGuid, 0, out session);
        }

        /// <summary>
        /// Loads the snippet XML into an MSXML DOM document with external resolution turned off. A
        /// load failure throws after PrepareInsertion has already ended the previous session.
        /// </summary>
        public void InsertSnippet(string snippetXml)
        {
            PrepareInsertion();
            MSXML.DOMDocument document = (MSXML.DOMDocument)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("2933BF90-7B36-11D2-B20E-00C04F983E60")));
            document.resolveExternals = false;
            if (!document.loadXML(snippetXml))
            {
                throw new Exception("Failed to load snippet contents");
            }
            insertingSnippet = true;
            expansion.InsertSpecificExpansion(document.documentElement, span, this, languageGuid, "snippet", out session);
        }

        /// <summary>
        /// Makes the line breaks of lines firstLine to lastLine match the line break of the line
        /// before firstLine, defaulting to "\r\n" when firstLine is below 2. Reading from a line's
        /// length to column 0 of the next line yields its line break. For example, if the previous
        /// line ends "\n" and a line in range ends "\r\n", that line's break is replaced with "\n".
        /// </summary>
        public void ReindentLines(int firstLine, int lastLine)
        {
            IVsTextLines buffer;
            if (!ErrorHandler.Succeeded(view.GetBuffer(out buffer)))
            {
                return;
            }
            int lineCount;
            if (!ErrorHandler.Succeeded(buffer.GetLineCount(out lineCount)))
            {
                return;
            }
            string lineBreak = "\r\n";
            int previousLine = firstLine - 1;
            int lineLength;
            IntPtr lineBreakPointer;
            string previousLineBreak;
            if (previousLine > 0 && ErrorHandler.Succeeded(buffer.GetLengthOfLine(previousLine, out lineLength)) && ErrorHandler.Succeeded(buffer.GetLineText(previousLine, lineLength, previousLine + 1, 0, out previousLineBreak)))
            {
                lineBreak = previousLineBreak;
            }
            lineBreakPointer = Marshal.StringToBSTR(lineBreak);
            try
            {
                for (int line = firstLine; line <= lastLine; line++)
                {
                    string currentLineBreak;
                    if (ErrorHandler.Succeeded(buffer.GetLengthOfLine(line, out lineLength)) && ErrorHandler.Succeeded(buffer.GetLineText(line, lineLength, line + 1, 0, out currentLineBreak)) && currentLineBreak != lineBreak)
                    {
                        TextSpan[] changedSpan = new TextSpan[1];
                        int result = buffer.ReplaceLines(line, lineLength, line + 1, 0, lineBreakPointer, lineBreak.Length, changedSpan);
                    }
                }
            }
            finally
            {
                Marshal.FreeBSTR(lineBreakPointer);
            }
        }

        /// <summary>
        /// If only spaces or tabs come before the caret on its line, or nothing does, the caret
        /// moves to column 0 and auto-indent places it. Otherwise nothing changes. The method
        /// returns 0 in every case.
        /// </summary>
        public int PositionCaretForEditing(IVsTextLines buffer, TextSpan[] spans)
        {
            int caretLine, caretColumn;
            if (ErrorHandler.Failed(view.GetCaretPos(out caretLine, out caretColumn)))
            {
                return 0;
            }
            string linePrefix;
            view.GetTextStream(caretLine, 0, caretLine, caretColumn, out linePrefix);
            if (linePrefix == null)
            {
                return 0;
            }
            string prefix = linePrefix;
            for (int index = 0; index < prefix.Length; index++)
            {
                char ch = prefix[index];
                if (ch != ' ' && ch != '\t')
                {
                    return 0;
                }
            }
            view.SetCaretPos(caretLine, 0);
            source.ApplyAutoIndent(view);
            return 0;
        }

        public void Dispose()
        {
            if (session != null)
            {
                EndSession(true);
            }
        }

        /// <summary>
        /// Returns false when no session is live, so the caller can let Tab or Shift+Tab act
        /// normally.
        /// </summary>
        public bool NavigateField(bool backwards)
        {
            if (session == null)
            {
                return false;
            }
            if (backwards)
            {
                session.GoToPreviousExpansionField();
            }
            else
            {
                session.GoToNextExpansionField(0);
            }
            return true;
        }

        /// <summary>
        /// Ends the live session without leaving the caret in place. Returning true tells
        /// HandlePreExec that the Return key was consumed.
        /// </summary>
        public bool CancelExpansion()
        {
            if (session == null)
            {
                return false;
            }
            EndSession(false);
            return true;
        }

        void EndSession(bool leaveCaret)
        {
            if (session == null)
            {
                return;
            }
            // Passes 1 or 0 to EndCurrentExpansion according to leaveCaret, then clears the
            // session state so later calls see no live session.
            session.EndCurrentExpansion(leaveCaret ? 1 : 0);
            session = null;
            insertingSnippet = false;
        }
    }

    /// <summary>
    /// The current snippet session. It is created by ApplyPendingReformat, by the Tab path for a
    /// pending snippet and by the insert and surround commands, and it is disposed in Close.
    /// </summary>
    ExpansionSession expansionSession;
}
