/*
 * Declares the contracts between the C++ language service and its editor host, plus delegates for
 * file filters and callbacks. The host side, ILanguageWrapper, exposes the service through
 * Language, while ILanguageService is handed the wrapper through OnWrapperAttached, so each side
 * can reach the other. Parsing takes an IParseContext through IParserProvider.Parse, and
 * tokenizing reads from an ITokenSource while moving a position passed by reference. Per-file
 * editor work goes through ISourceFileHandler, many of whose methods take a text view and an
 * ITextBuffer together. Some contracts hand out IDisposable objects that the receiver is left
 * holding.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.TextManager.Interop;
using ZalmeZa;
using GalleRio;
using GalleRio.CppEngine;
using Dravidor.LanguageServices.Interfaces;

public interface ILanguageWrapper
{
    ILanguageService Language { get; }
    void OnIdle(bool periodic);
    bool IsOwnedWindow(IntPtr hwnd);
    IFontsAndColorsReader FontsAndColors { get; }
    string GetFilePathForLines(IVsTextLines lines);
    void SetViewOptions(DisplayOptions options);
    /// <summary>
    /// Omitting activate passes true, so a caller must pass false explicitly to get the other
    /// behaviour.
    /// </summary>
    IVsTextView CreateTextView(string filePath, LineColumnRange range, bool activate = true);
    System.Windows.Forms.ImageList GetImageList();
    /// <summary>
    /// The filter decides which files the registration covers and the handler is called for them;
    /// SetFilterHandler takes the same pair without the command set and language service Guids.
    /// </summary>
    void RegisterCommandHandler(Guid commandSet, Guid languageService, FileFilter filter, FileEventHandler handler);
    void SetFilterHandler(FileFilter filter, FileEventHandler handler);
    ISourceFileHandler GetDefaultFileHandler();
    bool IsDebugging { get; }
    ISourceFileHandler CreateFileHandler(string filePath);
    ITextBuffer GetTextAccessor(IVsTextView view);
    bool IsInitialized { get; }
    object GetService(Type serviceType);
    ICodeMapProvider CodeMapProvider { get; }
    IEnumerable<OpenDocument> GetOpenDocuments();
    /// <summary>
    /// Besides the bar, the out cleanup hands the caller an IDisposable to keep and dispose; any
    /// implementation must assign it, as with every out parameter.
    /// </summary>
    GalleRio.GUI.ISmartNavigationBar CreateNavigationBar(IVsTextView view, IVsCodeWindow codeWindow, out IDisposable cleanup);
    bool ArePathsEqual(string first, string second);
    GalleRio.IntelliSense.IImageListHolder GetImageListHolder();
    GalleRio.IntelliSense.IEditorBarManager GetEditorBarManager(IVsTextView view);
    /// <summary>
    /// Both results come back through out parameters, so one call reads the cursor position and its
    /// visibility together.
    /// </summary>
    void GetCursorState(out int position, out bool visible);
    /// <summary>The indentation of the editor's C/C++ settings: the indent size and whether tabs are used.</summary>
    void GetIndentationSettings(out int indentSize, out bool useTabs);
    /// <summary>True while a completion list is shown in the active editor.</summary>
    bool IsCompleting { get; }
    /// <summary>Drops the file filters and command handlers the owner registered.</summary>
    void RemoveHandlers(object owner);
    void RefreshState();
    object GetPropertyValue(string name);
    void ReportTasks(string filePath, CommentBasedTaskCollection[] tasks);
    void SetActiveState(bool active);
    ViewPreferences Preferences { get; }
    void ApplyProjectSettings(ProjectSettings settings);
    ISimpleSelectableEntity SelectEntityAt(System.Drawing.Point location, ISimpleSelectableEntity[] entities);
}

public interface IVcProjectResolver
{
    IVCProject GetVCProject(EnvDTE.Solution solution, EnvDTE.Project project);
}

public interface IStatefulTokenizer : ITokenizer
{
    /// <summary>
    /// Same as ITokenizer.Tokenize plus an int state and an isFinal flag; position is again by ref,
    /// so an implementation cannot be an iterator.
    /// </summary>
    IEnumerable<Token> TokenizeWithState(ITokenSource source, int state, string text, ref int position, ISourceFileHandler handler, bool isFinal);
}

public interface IEntryCatalog
{
    IEnumerable<IColorItem> Entries { get; }
    void Navigate(string entry, bool activate);
    /// <summary>
    /// Returns a struct, so a miss cannot be null: a default SearchResult has IsMatch false and
    /// MatchIndices null.
    /// </summary>
    SearchResult FindEntry(string text);
}

internal interface ICompilerFlagsSessionFactory
{
    /// <summary>
    /// The ICompilerFlagsSession it returns is IDisposable, so whoever calls this is left holding
    /// an object to dispose.
    /// </summary>
    ICompilerFlagsSession CreateSession(string projectPath, string configuration, SourceFileCollection sources, JalsaVioProfile profile, RemoteFileIndex fileSystem, IClangJalsaVioCompatibleProject project);
}

internal interface IFileEventSink
{
    void HandleEvent(string filePath, IncludeLocation location);
}

/// <summary>
/// Extends the backend's ICodeJumpPlane with checks and label text chosen per SymbolKind, plus a
/// test against another extended plane.
/// </summary>
internal interface ICodeJumpPlaneEx : VisualGDB.Backend.JalsaVio.ICodeJumpPlane
{
    bool CanJumpTo(SymbolKind kind);
    string BuildJumpLabel(SymbolKind kind, int count, int total, bool approximate);
    bool ShowsLabels { get; }
    string GetJumpLabel(SymbolKind kind);
    CodeMapRelationKind Targets { get; }
    bool OverlapsWith(ICodeJumpPlaneEx other);
}

public interface IRefactorSettings
{
    bool EnableRefactorScript { get; }
}

/// <summary>
/// A filter returns true for the files it accepts; the same delegate is passed alongside a
/// FileEventHandler to RegisterCommandHandler and SetFilterHandler.
/// </summary>
public delegate bool FileFilter(string filePath);

/// <summary>Called for each file a FileFilter accepted (for example to log why it is reparsed).</summary>
public delegate void FileEventHandler(string filePath);

public interface ITextViewFilter
{
    bool MatchesView(ITextBuffer buffer, IVsTextView view);
}

internal interface IJalsaVioHost
{
    string DisplayName { get; }
    SourceInsights ProjectItem { get; }
    EvaluatorContext CreateBuilder();
    event EventHandler<ChangeEventArgs> Refreshed;
    SourceText GetSettings();
    void Register(string filePath, uint id, LanguageServiceProviders.TriggerKind trigger);
    void NavigateTo(SourceCoordinates coordinates);
    /// <summary>
    /// Takes a SymbolLookup, the type CreateRequest returns, so a request built there can be
    /// resolved here with an ExpressionMode.
    /// </summary>
    ProjectJalsaVioBackend.ResolvedSymbol ResolveSession(SymbolLookup lookup, ExpressionMode mode);
    SymbolLookup CreateRequest(uint id, string text, bool exact);
    Value[] Translate(string[] names);
    SourceSearch Config { get; }
}

public interface IProcessable
{
    void Process();
}

public interface IQuickInfoSession
{
    /// <summary>
    /// OpenSession returns an IPosition carrying a tag, a line and a column; CloseSession on the
    /// same object takes no arguments.
    /// </summary>
    IPosition OpenSession();
    void CloseSession();
}

internal interface ISmartTagSymbolResolver
{
    /// <summary>
    /// Both methods return the span they found through an out FlatSpan alongside their main result.
    /// </summary>
    ISmartTagResolver ResolveSymbol(IVsTextView view, ITextBuffer buffer, SourceCoordinates coordinates, out FlatSpan span);
    ISmartTagSession ResolveTarget(ITextBuffer buffer, TextChange change, out FlatSpan span);
}

/// <summary>
/// ICodeJumpPlane is listed again though ICodeJumpPlaneEx already extends it; the repeat adds
/// nothing.
/// </summary>
internal interface IJumpPlaneResolver : ICodeJumpPlaneEx, VisualGDB.Backend.JalsaVio.ICodeJumpPlane
{
    /// <summary>
    /// Splits the work into two out arrays, forward and backward, from the sources and candidates
    /// for one SymbolKind; an implementation must assign both before returning.
    /// </summary>
    void ComputeJumpTargets(SymbolKind kind, GlobalSymbolSearch.ProjectSymbol[] sources, GlobalSymbolSearch.ProjectSymbol[] candidates, out GlobalSymbolSearch.ProjectSymbol[] forward, out GlobalSymbolSearch.ProjectSymbol[] backward);
}

/// <summary>
/// Snapshot of a parse request; the parser reads ChangeNumber as its line and LineNumber as its
/// column.
/// </summary>
public interface IParseContext
{
    string FileName { get; }
    string SourceText { get; }
    int ChangeNumber { get; }
    int LineNumber { get; }
    int ColumnNumber { get; }
    /// <summary>
    /// Lets the parser move the request's column (up to the caret).
    /// </summary>
    void SetRevision(int revision);
    ISourceFileHandler FileHandler { get; }
    IVsTextView TextView { get; }
    ParseReasonWrapper Reason { get; }
    Token Token { get; }
    ITextBuffer TextAccessor { get; }
    LanguageServiceProviders.TriggerKind ParseScope { get; }
    bool IsIncremental { get; }
    LineColumnRange Document { get; }
    string Directory { get; }
    bool RequiresFullParse { get; }
}

public interface IColorItem
{
    int Order { get; }
    string DisplayText { get; }
    char Shortcut { get; }
    /// <summary>
    /// IsEnabled and Tag are settable, so callers can toggle an item and attach their own object;
    /// the other members are read-only.
    /// </summary>
    bool IsEnabled { get; set; }
    object Tag { get; set; }
}

internal interface ICodeExplorerModeHandler : VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer.ICodeExplorerViewMode
{
    void OnActivated();
}

internal interface ISmartTagSession : ISmartTagProvider, IUniversalSmartTag, IDisposable
{
    /// <summary>
    /// Gives back the action plus, through out values, the span and whether the request was
    /// handled; SmartTagAction.None is the enum's zero value.
    /// </summary>
    SmartTagAction TryGetAction(ITextBuffer buffer, TextChange change, out SpanResult span, out bool handled);
}

public interface ITokenSource
{
    object Context { get; }
    string GetFullText();
    int Count { get; }
    int Advance(int count);
    string GetTextFor(SourceRange range);
}

public interface IResettable
{
    /// <summary>
    /// Readable and writable; ISourceFileHandler.ChangeCounter accepts an IResettable through a
    /// set-only property.
    /// </summary>
    int Revision { get; set; }
    void Reset();
}

public interface ICompletionSource : IDisposable
{
    /// <summary>
    /// Entries are addressed by an int index alongside Count; the source is IDisposable, so its
    /// holder disposes it.
    /// </summary>
    int Count { get; }
    string GetDisplayText(int index);
    string GetDescription(int index);
    int GetImageIndex(int index);
    string GetInsertText(int index);
    /// <summary>
    /// Returns bool?, so there are three answers: true, false or null.
    /// </summary>
    bool? ShouldCommit(string text, int index, char typedChar);
    /// <summary>
    /// On success the completed text comes back through the out completion; it is assigned even
    /// when the call returns false, as out parameters must be.
    /// </summary>
    bool TryComplete(IVsTextView view, string text, int line, int column, char typedChar, out string completion);
    CppLanguageService.CommitResult BuildCompletionSet(IVsTextView view, IVsCompletionSet completionSet, System.Drawing.Point location, int index, System.Windows.Forms.ImageList images, bool filtered);
    bool SupportsFilters { get; }
    /// <summary>
    /// Reports the matching index and whether the match is unique through out values.
    /// </summary>
    bool TryFindMatch(string text, out int index, out bool unique);
    TextPair GetCurrentEntry();
    void ApplyText(string oldText, string newText);
}

public interface ILexerProvider : IParserProvider
{
    bool IsCaseSensitive { get; }
    /// <summary>
    /// Because this extends IParserProvider, a lexer provider also offers Parse; CreateLexer builds
    /// an IQuickInfoSession from a ParseRequest.
    /// </summary>
    IQuickInfoSession CreateLexer(ParseRequest request);
}

public interface ISmartTagProvider2
{
    IUniversalSmartTagBackend Backend { get; }
}

internal interface ICompilerFlagsSession : IDisposable
{
    void MergeFlags(CompilerFlagChunkForJalsaVio first, CompilerFlagChunkForJalsaVio second);
    void SetProjectFlags(List<KeyValuePair<string, CompilerFlagsForJalsaVio>> flags);
    void SetFileState(string filePath, bool enabled);
    void RemoveFile(string filePath);
    void SetIncludeEnabled(string path, bool enabled);
    void AddIncludes(List<string> includes);
    void AddDefine(string name, string value);
    List<string> GetDefines();
    bool ApplySettings(PerProjectJalsaVioSettings settings);
    string[] IncludePaths { get; }
    string ProjectPath { get; }
    bool IsValid { get; }
    void Invalidate();
    bool ContainsFile(string filePath);
}

public interface ITokenizer
{
    /// <summary>
    /// C# iterators cannot take ref parameters, so an implementation must build the sequence before
    /// returning rather than yield it, and position is final once the call returns.
    /// </summary>
    IEnumerable<Token> Tokenize(ITokenSource source, string text, ref int position, ISourceFileHandler handler);
}

internal interface ISmartTagResolver : ISmartTagProvider, IUniversalSmartTag, IDisposable
{
    SmartTagAction Resolve(ITextBuffer buffer, TextChange change, out SpanResult span);
    bool CanResolveAt(SourceCoordinates coordinates);
}

internal interface IDepthAwareNode : IHierarchyNode
{
    /// <summary>
    /// Adds a Depth to the IHierarchyNode tree shape of Parent and Children.
    /// </summary>
    int Depth { get; }
}

public interface ILanguageService : IDisposable
{
    IParserProvider Parser { get; }
    LanguageInfo Commenter { get; }
    ClassificationStyle[] ColorableItems { get; }
    ITokenizer GetTokenizer();
    string Name { get; }
    string FormatFilterList { get; }
    ISourceFileHandler CreateSourceFileExtension(string filePath);
    bool WatchFileSaveEvents { get; }
    void LogEvent(string message);
    void ReportException(Exception exception);
    bool SupportsExtendedCompletionInterfaces { get; }
    /// <summary>
    /// Hands the service its host; ILanguageWrapper.Language points back at the service, giving a
    /// two-way link.
    /// </summary>
    void OnWrapperAttached(ILanguageWrapper wrapper);
    void InsertCustomIconsToServiceImageList(System.Windows.Forms.ImageList imageList);
    bool SupportAutoBracesAroundSelection { get; }
    IDiagnosticImageList ImageListProvider { get; }
    ICodeMapBackend CodeMapBackend { get; }
    bool SupportsSecondaryParsingThread { get; }
    ReparseSettings AdaptiveReparseSettings { get; }
    void OnSourceFileWithNoBackendActivated(IVsTextView view, string filePath);
    /// <summary>
    /// Decides from the ParseReasonWrapper code alone whether a parse is to be cancelled.
    /// </summary>
    bool ShouldCancelParse(ParseReasonWrapper reason);
    /// <summary>
    /// Returns an IDisposable, so callers can scope it with a using block.
    /// </summary>
    IDisposable SuppressTopLevelBarChanges();
}

public delegate void ExceptionHandler(Exception exception);

public interface IDiagnosticImageList
{
    int ErrorImageIndex { get; }
    int WarningImageIndex { get; }
    int NoteImageIndex { get; }
    System.Windows.Forms.ImageList CreateImageList();
}

internal interface ICodeExplorerData
{
    CodeModel2.SourceFile[] Nodes { get; }
    bool IsLoaded { get; }
    CodeModel2.FunctionArgument[] Entries { get; }
    ReloadOptions Options { get; }
    CodeSnippet Build(ReloadOptions options, bool force, string filePath, string filter);
    /// <summary>
    /// Returns two string arrays packed into one KeyValuePair, built from the items, a prefix and a
    /// separator.
    /// </summary>
    KeyValuePair<string[], string[]> Split(string[] items, string prefix, string separator);
}

public interface IPosition
{
    object GetTag();
    int Line { get; }
    int Column { get; }
}

/// <summary>
/// Restates IDisposable, which ILanguageService already includes; TryLocate reports bounds through
/// out start and end.
/// </summary>
public interface IExtendedLanguageService : ILanguageService, IDisposable
{
    bool TryLocate(string text, int offset, out int start, out int end);
}

public interface ITextBuffer
{
    Token GetToken(int line, int column);
    string GetText();
    string GetLine(int line);
    string GetText(int startLine, int startColumn, int endLine, int endColumn);
    IVsTextLines GetTextLines();
    int ChangeCount { get; }
    int GetLineCount();
    int GetLineLength(int line);
    /// <summary>
    /// range is an optional SourceRange? defaulting to null, so omitting it passes no range.
    /// </summary>
    void ApplySpanEdits(IEnumerable<KeyValuePair<TextSpan, string>> edits, IVsTextView view, SourceRange? range = null);
    string GetNewLine(int line);
    void SetSpanTag(object tag, TextSpan span);
    void ApplyChanges(AnnotatedSpan[] spans);
    void InsertWithSpans(string text, OutlineBlock[] blocks);
    void AddRanges(List<LanguageServiceProviders.MarkerEntry> markers);
    void AttachView(IVsTextView view);
    void InsertAt(string text, SourceRange range);
}

internal interface IHierarchyNode
{
    bool Matches(SourceInsights insights);
    IHierarchyNode Parent { get; }
    IHierarchyNode[] Children { get; }
}

public interface IProjectEvents
{
    event Action<Microsoft.VisualStudio.Shell.Interop.IVsHierarchy, bool> HierarchyOpened;
    event Action<Microsoft.VisualStudio.Shell.Interop.IVsHierarchy, bool> HierarchyClosed;
    event Action Initialized;
    event Action Shutdown;
}


internal interface ICodeExplorerWindow : VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer.ICodeExplorerView, System.ComponentModel.INotifyPropertyChanged, IDisposable
{
    void OnStateChanged(VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer.CodeExplorerState state);
}

public interface IParserProvider
{
    LanguageServiceProviders Parse(IParseContext context, bool background, bool force);
}

public interface ICodeMapBackend
{
    CodeMapGoToHandler GoToHandler { get; }
    ICodeMapCommand[] Commands { get; }
    Guid ProviderId { get; }
    int Priority { get; }
    int Order { get; }
    bool IsEnabled { get; }
}

public interface ISourceFileHandler : IDisposable
{
    /// <summary>
    /// Answers through an out bool instead of a return value.
    /// </summary>
    void CheckDirty(out bool dirty);
    void ReportChange(ITextBuffer buffer, SourceCoordinates start, SourceCoordinates oldEnd, SourceCoordinates newEnd, bool final);
    void OnCharTyped(IVsTextView view, char typedChar, ITextBuffer buffer);
    /// <summary>
    /// handled is passed by ref, so the handler sees the value the caller set and may change it.
    /// </summary>
    void OnBeforeCharTyped(IVsTextView view, char typedChar, ITextBuffer buffer, ref bool handled);
    void ShouldHandle(IVsTextView view, out bool handle);
    void RequestParse(ParseReasonWrapper reason, int line, int column, int changeNumber, ITextBuffer buffer);
    bool RequiresReparse { get; }
    Guid LanguageId { get; }
    int ComputeIndent(IVsTextView view, ITextBuffer buffer, uint line);
    int ProcessCommand(IVsTextView view, ITextBuffer buffer, uint commandId, uint options, IntPtr input, IntPtr output);
    void OnCaretMoved(IVsTextView view, ITextBuffer buffer, int position);
    Token GetTokenAt(ITokenSource source, string text);
    string[] GetLineSymbols(IVsTextLines lines, ITextBuffer buffer, int line, int column, int count);
    SourceRange ResolveLocation(IVsTextView view, ITextBuffer buffer, SourceCoordinates coordinates);
    string GetTooltip(IVsTextView view, ITextBuffer buffer, int line, int column, bool extended, out string title);
    /// <summary>
    /// Returns the highlights as span/text pairs plus a range through out SourceRange?, which can
    /// be null.
    /// </summary>
    IEnumerable<KeyValuePair<TextSpan, string>> GetHighlights(IVsTextView view, ITextBuffer buffer, TextSpan span, SearchDirection direction, out SourceRange? range);
    IUniversalSmartTagManager SmartTags { get; }
    CacheBase CodeMap { get; }
    void OnPositionChanged(IVsTextView view, ITextBuffer buffer, SourceCoordinates coordinates);
    void OnWindowActivated(IVsCodeWindow codeWindow, bool active);
    bool TryNavigate(NavigationAction action, IVsTextView view, ITextBuffer buffer);
    void ExecuteNavigation(NavigationAction action, IVsTextView view, ITextBuffer buffer, ICodeMapProvider codeMap);
    void GetContext(IVsTextView view, ITextBuffer buffer, out object context);
    void SetContext(IVsTextView view, ITextBuffer buffer, object context);
    bool RunWithLock(IVsTextView view, ITextBuffer buffer, System.Threading.ThreadStart action);
    void OnViewClosed(IVsTextView view);
    bool TryAdjustSpan(ITextBuffer buffer, ref TextSpan span, bool extend);
    Guid ServiceId { get; }
    bool TryResume();
    /// <summary>
    /// Set-only: the handler is given an IResettable, but the interface offers no way to read it
    /// back.
    /// </summary>
    IResettable ChangeCounter { set; }
    bool HasErrors { get; }
    bool CanApply(IJalsaVioProject project);
    void OnTextLinesLoaded(IVsTextLines lines);
}
