/*
 * Supplies Visual Studio async completion for a custom language: it decides whether a keystroke
 * opens a session, parses off the UI thread to get a completion set, describes items and commits
 * the chosen one. InitializeCompletion and GetCompletionContextAsync both find the token left of
 * the caret through FindParserLine. The context call then builds a CompletionSession and stores it
 * in the editor session's property bag and in the host's SessionState. GetDescriptionAsync,
 * ShouldCommitCompletion and TryCommit fetch that CompletionSession back and map each item to a
 * completion-set index through the _suggestionIndexKey property. Icons come from an ImageCache
 * that is kept in the language service's Tag and reused from there.
 */
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.Data;
using Microsoft.VisualStudio.Text;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Utilities;
using System.Windows.Media;
using Microsoft.VisualStudio.Imaging.Interop;
using Microsoft.VisualStudio.Imaging;
using MeldeTia.Tools;
using GalleRio.IntelliSense;
using VisualGDB.WPF.Adornments;
using Microsoft.VisualStudio.Core.Imaging;

internal partial class CompletionSource : IAsyncCompletionSource, IAsyncCompletionItemManager, IAsyncCompletionCommitManager
{
    /// <summary>
    /// Turns the language service's image list into image-library handles so that integer icon
    /// kinds can be shown as editor image elements.
    /// </summary>
    class ImageCache
    {
        readonly IImageHandle[] handles;
        public ImageCache(DravidorLanguageService package)
        {
            using (IImageListHolder list = package.CreateImageListHolder())
            {
                // Handles are copied while the holder is open; the using block disposes the holder
                // once every image has been added.
                handles = new IImageHandle[list.ImageCount];
                var imageLibrary = ImageLibrary.Default;
                for (int i = 0; i < handles.Length; i++)
                    handles[i] = imageLibrary.AddCustomImage(list.GetImage(i), false);
            }
        }

        public Microsoft.VisualStudio.Text.Adornments.ImageElement GetIcon(int kind)
        {
            // The kind is used directly as an index into the handle array, so icon kinds must
            // follow the order of the service's image list.
            var handle = handles.TryGet(kind);
            // The automation name embeds the kind; kind 3 becomes
            // "VisualKernel.CodeCompletion.Icon.3".
            return new Microsoft.VisualStudio.Text.Adornments.ImageElement(handle.Moniker.ToImageId(), $"VisualKernel.CodeCompletion.Icon.{kind}");
        }
    }

    readonly ImageCache _imageCache;
    private CodeSource package;
    private readonly Microsoft.VisualStudio.Text.ITextBuffer _textBuffer;
    private readonly IVsEditorAdaptersFactoryService _editorFactory;
    readonly IEnumerable<char> _potentialCommitCharacters;

    public IEnumerable<char> PotentialCommitCharacters => _potentialCommitCharacters;

    private object _suggestionIndexKey = new object();

    public CompletionSource(CodeSource package,
        Microsoft.VisualStudio.Text.ITextBuffer textBuffer, IVsEditorAdaptersFactoryService editorFactory)
    {
        this.package = package;
        _textBuffer = textBuffer;
        _editorFactory = editorFactory;
        // Range(32, 94) yields the codes 32 through 125; removing the ASCII letters leaves space,
        // digits, underscore and punctuation as the characters that may trigger a commit check.
        _potentialCommitCharacters = (from c in Enumerable.Range(32, 0x7e - 0x20) select (char)c).Where(
            c => (c < 'a' || c > 'z') && (c < 'A' || c > 'Z')).ToArray();

        var bridge = package.LanguageService as DravidorLanguageService
            ?? throw new Exception("Failed to locate theh language service object");
        // The cache lives in the service's Tag, so later CompletionSource instances reuse the
        // handles instead of registering the images again.
        _imageCache = bridge.Tag as ImageCache;
        if (_imageCache == null)
            bridge.Tag = _imageCache = new ImageCache(bridge);

        // The logger keeps a reference back to this source and resolves the language service on
        // every Log call, so events go to whichever wrapper the service exposes at that moment.
        _usageCounter = new CompletionLogger(this);
    }

    class CompletionLogger
    {
        CompletionSource _source;

        public CompletionLogger(CompletionSource source) => _source = source;

        public void Log(string name)
        {
            (_source?.package.LanguageService as DravidorLanguageService)?.Wrapper?.LogEvent(name);
        }
    }

    readonly CompletionLogger _usageCounter;

    /// <summary>
    /// Token span from its start to the caret, in absolute buffer positions, plus the snapshot line
    /// used to turn those positions into columns.
    /// </summary>
    public struct CompletionPosition
    {
        public int startPosition;
        public int endPosition;
        public Microsoft.VisualStudio.Text.ITextSnapshotLine line;

        public int LineNumber => line.LineNumber;
        public int CaretColumn => endPosition - line.Start.Position;
        public int StartColumn => startPosition - line.Start.Position;
        public int Length => endPosition - startPosition;
        public override string ToString()
        {
            string text = line.GetText();
            // Marks the token in the line text; with "a.bc", the token starting at column 2 and
            // the caret at column 4, the result is "a.<bc>".
            return text.Substring(0, StartColumn) + "<" + text.Substring(StartColumn, CaretColumn - StartColumn) + ">" + text.Substring(CaretColumn);
        }
    }

    /// <summary>
    /// Walks back from the caret over identifier characters to find where the current word starts;
    /// the end is always the caret itself.
    /// </summary>
    static CompletionPosition FindParserLine(Microsoft.VisualStudio.Text.SnapshotPoint position)
    {
        int caret = position.Position;
        var line = position.GetContainingLine() ?? throw new Exception("Failed to locate matching line");

        var lengthBeforeCaret = caret - line.Start.Position;
        var textBeforeCaret = position.Snapshot.GetText(line.Start.Position, lengthBeforeCaret);
        int tokenStart = caret;
        int tokenEnd = tokenStart;
        // Example: the line starts at 3 and the caret is at 10 with "foo.bar" before it; the scan
        // passes 'r', 'a', 'b', stops at '.', and gives tokenStart 7 and tokenEnd 10.
        for (int i = textBeforeCaret.Length - 1; i >= 0 && CodeSource.IsIdentifierChar(textBeforeCaret[i]); i--)
            tokenStart--;

        return new CompletionPosition()
        {
            startPosition = tokenStart,
            endPosition = tokenEnd,
            line = line
        };
    }

    private async Task SwitchToMainThreadAsync(CancellationToken token)
    {
        await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(token);
    }

    /// <summary>
    /// Parses the document, wraps the resulting completion set in a CompletionSession and returns
    /// placeholder items; the real text, icons and indexes are supplied through
    /// CreateCompletionItem.
    /// </summary>
    public async Task<CompletionContext> GetCompletionContextAsync(IAsyncCompletionSession session,
        CompletionTrigger trigger, SnapshotPoint triggerLocation, SnapshotSpan applicableToSpan,
        CancellationToken token)
    {
        _usageCounter?.Log("GetCompletionContextAsync() - starting");
        var position = FindParserLine(triggerLocation);
        var view = _editorFactory.GetViewAdapter(session.TextView);
        // The last argument is false only for backspace triggers.
        var document = package.StartCompletionParse(position.LineNumber, position.StartColumn, view, trigger.Reason != CompletionTriggerReason.Backspace);

        // The parse runs on a thread-pool thread so that the UI thread is not blocked while it
        // works.
        var result = await Task.Run(() => (package.LanguageService as DravidorLanguageService).Wrapper.Parser.Parse(document, false, false));
        var completionSet = result.CompletionProvider?.CreateCompletionSource(view, position.LineNumber, position.StartColumn, package);
        if (completionSet == null)
        {
            _usageCounter?.Log(string.Format("GetCompletionContextAsync({0}) -> empty", position));
            return CompletionContext.Empty;
        }

        _usageCounter?.Log("GetCompletionContextAsync() before switch to GUI thread");
        // Everything below reads the completion set and may edit the text buffer, so it runs on
        // the main thread.
        await SwitchToMainThreadAsync(token);
        _usageCounter?.Log("GetCompletionContextAsync() switched to GUI thread");

        var itemsSnapshot = completionSet.GetCurrentEntry();
        try
        {
            // When the set reports a replacement pair, the Key text just before the token is
            // swapped for Value; with Key "." and Value "->" the delta is 1, so a token at 20..23
            // moves to 21..24.
            if (itemsSnapshot.Key != null && itemsSnapshot.Value != null)
            {
                int delta = itemsSnapshot.Value.Length - itemsSnapshot.Key.Length;
                // The replaced span ends where the token starts. With the original text "." and the
                // token starting at 20, the span covers [19, 20).
                var replacedSpan = new Span(position.startPosition - itemsSnapshot.Key.Length, itemsSnapshot.Key.Length);
                string existingText = session.TextView.TextBuffer.CurrentSnapshot.GetText(replacedSpan);
                if (existingText == itemsSnapshot.Key)
                {
                    session.TextView.TextBuffer.Replace(replacedSpan, itemsSnapshot.Value);
                    position.startPosition += delta;
                    position.endPosition += delta;
                    // The replace creates a new snapshot, so the line is fetched again from it;
                    // the old line would still point at the previous snapshot.
                    position.line = session.TextView.TextSnapshot.GetLineFromLineNumber(position.line.LineNumber);
                    completionSet.ApplyText(itemsSnapshot.Key, itemsSnapshot.Value);
                }
            }
        }
        catch
        {
        }

        // Registration makes the session reachable from GetFromSession; the constructor also
        // installs it as the host's SessionState.
        new CompletionSession(session, completionSet, position, package, package.LanguageService as DravidorLanguageService).RegisterInSession();

        var items = new Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.Data.CompletionItem[completionSet.Count];
        for (int i = 0; i < items.Length; i++)
            items[i] = new Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.Data.CompletionItem("#" + i.ToString(), this);

        _usageCounter?.Log(string.Format("GetCompletionContextAsync({0}) -> {1} results", position, items.Length));
        return new CompletionContext(ImmutableArray.Create(items), null, InitialSelectionHint.RegularSelection);
    }

    public async Task<object> GetDescriptionAsync(IAsyncCompletionSession session, Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.Data.CompletionItem item, CancellationToken token)
    {
        try
        {
            var ext = CompletionSession.GetFromSession(session) ?? throw new Exception("Missing session extension");
            // Items without a stored index get an empty description.
            if (!item.Properties.TryGetProperty<int>(_suggestionIndexKey, out int index))
                return "";

            if (ext.completionSet is CompletionListBase suggestions)
            {
                string declaration = suggestions.GetItemInfo(index, true, out string summary, out string details, out EventHandler clickHandler);
                if (string.IsNullOrEmpty(declaration))
                    return "";

                // The popup is a UI object, so it is built only after switching to the main
                // thread.
                await SwitchToMainThreadAsync(token);
                return new SuggestionDescriptionPopup(declaration, summary, details, clickHandler);
            }

            return ext.completionSet.GetDescription(index) ?? throw new Exception("No description available");
        }
        catch
        {
            // Any failure, including a missing session extension or a null description, produces
            // an empty description instead of an exception.
            return "";
        }
    }

    public CompletionStartData InitializeCompletion(CompletionTrigger trigger, SnapshotPoint triggerLocation,
        CancellationToken token)
    {
        try
        {
            if (!package.IsBackendClientAvailable())
                return new CompletionStartData(CompletionParticipation.DoesNotProvideItems,
                    default(SnapshotSpan));
            // Only trigger reasons whose enum values lie between Invoke and Backspace continue;
            // every other reason declines to provide items.
            if (trigger.Reason < CompletionTriggerReason.Invoke || trigger.Reason > CompletionTriggerReason.Backspace)
                return new CompletionStartData(CompletionParticipation.DoesNotProvideItems,
                    default(SnapshotSpan));

            var lo = FindParserLine(triggerLocation);
            var tki = package.GetTokenInfo(lo.LineNumber, lo.CaretColumn);

            // Backspace starts a session only when the token at the caret carries the MemberSelect
            // trigger.
            if (trigger.Reason == CompletionTriggerReason.Backspace
                && (tki.Trigger & Microsoft.VisualStudio.Package.TokenTriggers.MemberSelect) == 0)
                return new CompletionStartData(CompletionParticipation.DoesNotProvideItems,
                    default(SnapshotSpan));

            // The applicable span runs from the token start to the caret, so a caret right after a
            // non-identifier character gives an empty span.
            var range = new SnapshotSpan(triggerLocation.Snapshot, new Span(lo.startPosition, lo.Length));

            try
            {
                // Formatting lo calls its ToString, which slices the line text; any failure there
                // is caught so that logging cannot stop the session from starting.
                _usageCounter?.Log(string.Format("InitializeCompletion({0}, {1}):  \"{2}\"", lo.LineNumber, lo.StartColumn, lo));
            }
            catch
            {
            }

            return new CompletionStartData(CompletionParticipation.ProvidesItems, range);
        }
        catch (Exception failedToCreateCompletionSession)
        {
            Diagnostics2.TraceLog.LogException(failedToCreateCompletionSession, "failed to create completion session");
            return new CompletionStartData(CompletionParticipation.DoesNotProvideItems, default(SnapshotSpan));
        }
    }

    /// <summary>
    /// Returns true as soon as one character is not an identifier character; a null or empty word
    /// returns false.
    /// </summary>
    private static bool ContainsNonWordChar(string word)
    {
        if (word == null)
            return false;
        foreach (var c in word)
            if (!CodeSource.IsIdentifierChar(c))
                return true;
        return false;
    }

    /// <summary>
    /// The filter state is created once and cached in the filter's Tag, then refreshed on each call
    /// so its selected flag follows IsEnabled.
    /// </summary>
    CompletionFilterWithState GetFilterState(IColorItem filter)
    {
        var state = (filter.Tag as CompletionFilterWithState) ?? new CompletionFilterWithState(
            new CompletionFilter(filter.DisplayText, new string(filter.Shortcut, 1), _imageCache.GetIcon(filter.Order)), true, filter.IsEnabled);
        filter.Tag = state = state.WithSelected(filter.IsEnabled);
        return state;
    }

    CompletionItemWithHighlight CreateCompletionItem(ICompletionSource completionSet, int index, bool highlightAll = false)
    {
        int image = completionSet.GetImageIndex(index);
        string text = completionSet.GetDisplayText(index);
        var item = new Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.Data.CompletionItem(text, this, _imageCache.GetIcon(image));
        // Storing the index lets GetDescriptionAsync and TryCommit find the matching entry in the
        // completion set again.
        item.Properties[_suggestionIndexKey] = index;
        if (highlightAll)
            return new CompletionItemWithHighlight(item, ImmutableArray.Create(new Span(0, text.Length)));
        return new CompletionItemWithHighlight(item);
    }

    public async Task<ImmutableArray<Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.Data.CompletionItem>> SortCompletionListAsync(IAsyncCompletionSession session, AsyncCompletionSessionInitialDataSnapshot data, CancellationToken token)
    {
        // The initial order from the completion set is kept as it is.
        return data.InitialList;
    }

    /// <summary>
    /// Per-session state shared with the host: it keeps the completion set, the token position and
    /// the selected index, and ends its lifetime when the editor session is committed or dismissed.
    /// </summary>
    class CompletionSession : CodeSource.ISessionState
    {
        public readonly ICompletionSource completionSet;
        public readonly IAsyncCompletionSession session;
        public CompletionPosition position;

        CodeSource host;
        IDisposable supression;

        public bool isOpen { get; private set; } = true;
        bool CodeSource.ISessionState.IsActive => isOpen;
        /// <summary>
        /// -1 means no selection; TryCommit cancels the commit while it stays negative.
        /// </summary>
        public int selectedIndex = -1;

        public CompletionSession(IAsyncCompletionSession session, ICompletionSource completionSet,
            CompletionPosition position, CodeSource host, DravidorLanguageService package)
        {
            this.session = session;
            this.completionSet = completionSet;

            this.position = position;
            session.Dismissed += OnDismissed;
            session.ItemCommitted += OnCommitted;

            this.host = host;
            host.SessionState = this;

            // The suppression handle is kept until ReleaseSession disposes it; it stays null when
            // no wrapper is available.
            this.supression = package?.Wrapper?.SuppressTopLevelBarChanges();
        }

        void ReleaseSession()
        {
            ActionDisposable.DisposeAndClear(ref supression);
            isOpen = false;
            // Clears the host's state only if it still points at this session, so a newer session
            // that has already replaced it is not cleared.
            Interlocked.CompareExchange<CodeSource.ISessionState>(ref host.SessionState, null, this);
        }

        void OnCommitted(object sender, CompletionItemEventArgs e)
        {
            ReleaseSession();
        }
        void OnDismissed(object sender, EventArgs e)
        {
            ReleaseSession();
        }
        public static CompletionSession GetFromSession(IAsyncCompletionSession session)
        {
            session.Properties.TryGetProperty(typeof(CompletionSession), out CompletionSession result);
            return result;
        }

        /// <summary>
        /// Returns the text from the token start to the caret with leading colons trimmed; start
        /// 10, caret 14 and text "::ab" give "ab", and a caret before the start gives "".
        /// </summary>
        public string GetTypedText()
        {
            var caret = session.TextView.Selection.Start.Position;
            if (caret.Position < position.startPosition)
                return "";
            var text = caret.Snapshot.GetText(position.startPosition, caret.Position - position.startPosition);
            return text?.TrimStart(':');
        }

        public void RegisterInSession()
        {
            session.Properties[typeof(CompletionSession)] = this;
        }
    }

    public bool ShouldCommitCompletion(IAsyncCompletionSession session, SnapshotPoint location, char typedChar, CancellationToken token)
    {
        try
        {
            var ext = CompletionSession.GetFromSession(session);
            if (ext == null)
                return false;
            var word = ext.GetTypedText();
            // A null answer from the completion set falls back to committing on any character that
            // is not an identifier character.
            bool commit = ext.completionSet.ShouldCommit(word, ext.selectedIndex, typedChar) ?? !CodeSource.IsIdentifierChar(typedChar);
            _usageCounter?.Log($"ShouldCommitCompletion('{typedChar}', {token.IsCancellationRequested}) -> {commit}");
            return commit;
        }
        catch (Exception ex)
        {
            _usageCounter?.Log($"ShouldCommitCompletion('{typedChar}') -> {ex.Message}");
            // Errors are logged and mean no commit, so a failure leaves the session open.
            return false;
        }
    }

    public CommitResult TryCommit(IAsyncCompletionSession session, Microsoft.VisualStudio.Text.ITextBuffer buffer, Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.Data.CompletionItem item, char typedChar, CancellationToken token)
    {

        var ext = CompletionSession.GetFromSession(session);
        // With no registered session or no selection, the commit is cancelled and the typed
        // character is left to later handlers.
        if (ext == null ||
            ext.selectedIndex < 0)
            return new CommitResult(true, CommitBehavior.CancelCommit);

        var view = _editorFactory.GetViewAdapter(session.TextView);
        _usageCounter?.Log(string.Format("TryCommit({0})", ext.selectedIndex));
        if (ext.selectedIndex < 0)
            return new CommitResult(true, CommitBehavior.CancelCommit);

        if (!item.Properties.TryGetProperty<int>(_suggestionIndexKey, out int selection))
            return new CommitResult(true, CommitBehavior.CancelCommit);

        string wordMatched = ext.GetTypedText();
        bool addParens = true;

        // When the set cannot complete the item itself, a non-empty fallback text replaces the
        // whole applicable span in the current snapshot.
        if (!ext.completionSet.TryComplete(view, wordMatched, selection, addParens ? 1 : 0, typedChar, out string fallbackCommit))
        {
            _usageCounter?.Log($"TryCommit(): fallback commit of '{fallbackCommit}'");
            if (!string.IsNullOrEmpty(fallbackCommit))
                buffer.Replace(session.ApplicableToSpan.GetSpan(buffer.CurrentSnapshot).Span, fallbackCommit);

        }
        var hints = CommitState.For(typedChar, addParens);
        // Follow-up data for the commit is recorded only when the host hands out a session object;
        // with null, the commit just returns None.
        var extension = package.manualActionInfo.CreateSession();
        if (extension != null)
        {
            extension.extra = hints;
            var startPoint = session.TextView.Selection.Start;
            try
            {
                // A '(' right before the caret or a typed ',' sets nextCommitAllRelated; failures
                // reading the text are ignored.
                if ((startPoint.Position.Position > 0 && startPoint.Position.Snapshot.GetText()[startPoint.Position.Position - 1] == '(') ||
                    typedChar == ',')
                    extension.nextCommitAllRelated = true;
            }
            catch
            {
            }

            if (!hints.wantsParens)
            {
                // An opening bracket typed as the commit character is recorded so that it is
                // treated as the bracket request.
                if (typedChar == '(' || typedChar == '<' || typedChar == '[')
                {
                    extension.extra.wantsParens = true;
                    extension.typed = typedChar;
                }
            }
        }
        // When brackets are wanted, later type-char handlers are suppressed, so the typed
        // character is not inserted a second time.
        return new CommitResult(true, extension != null && extension.extra.wantsParens ? CommitBehavior.SuppressFurtherTypeCharCommandHandlers : CommitBehavior.None);
    }
}
