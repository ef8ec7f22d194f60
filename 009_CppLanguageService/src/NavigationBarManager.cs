/*
 * Keeps an editor navigation bar for one source file session in sync with the parsed file and the
 * caret. The bar is either a dropdown bar added to a focused code window or a smart bar made by
 * the service wrapper, which then replaces it. Parse results arrive through UpdateContext, which
 * rebuilds the scope and function lists; caret moves go through FindCurrentLevelInformation, which
 * picks the active scope and function and raises Refreshed. Selections in the bar come back as
 * offsets for the session to navigate to, and ViewConfiguration formats function entries from
 * saved settings.
 */
using CppLanguageService;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;
using MeldeTia.Tools;
using VelmeNex.WPF.Basics;
using ZalmeZa;
using GalleRio.GUI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using VisualGDB;
using static CppLanguageService.CppLanguageServiceObject;

/* Types of navigation bars:
 * - VS: object list and function list bars provided by VS
 * - Smart: single bar provided by Visual Kernel
 */

class NavigationBarManager : IDisposable, IJalsaVioHost
{
    /// <summary>
    /// Holds either the dropdown NavigationBarClient or the smart bar; both are driven through the
    /// same scope and leaf events.
    /// </summary>
    IBaseNavigationBar _NavigationBar;
    readonly SourceFileSession _Filter;
    IDisposable _SmartNavigationCookie;
    readonly ViewConfiguration _LevelConfig;
    ImageList _ImageList;
    /// <summary>
    /// Set only while the window has focus; InstallSmartBar passes it on, so a focused
    /// AttachCodeWindow call should come first.
    /// </summary>
    IVsCodeWindow _CurrentCodeWindow;
    NavigationLocation _CurrentLevelInformation;
    /// <summary>
    /// Scope and function model of the last complete parse; FindCurrentLevelInformation and
    /// ConfigureNavigationBar return early while it is null.
    /// </summary>
    Navigator.FileModel _ActiveFullParseContext;
    SourceInsights _ActiveParsedSource;
    /// <summary>
    /// Kept so the dropdown bar can be removed again when focus is lost, on smart bar install and
    /// on Dispose.
    /// </summary>
    IVsDropdownBarManager _DropdownBarManager;

    public NavigationBarManager(SourceFileSession filter)
    {
        _Filter = filter;
        _LevelConfig = new ViewConfiguration(this);
    }

    /// <summary>
    /// On focus, adds a dropdown bar once if none exists and bars are not hidden; on losing focus,
    /// takes down any existing bar.
    /// </summary>
    internal void AttachCodeWindow(IVsCodeWindow codeWindow, bool hasFocus, DocumentHandle src, KeyValuePair<DocumentHandle, ScopeValue>[] menuList)
    {
        if (hasFocus)
        {
            _CurrentCodeWindow = codeWindow;
            var mgr = codeWindow as IVsDropdownBarManager;
            int activeScope = 0;
            // FindIndex yields -1 when src is not in the list, so no menu entry starts selected.
            if (menuList != null)
                activeScope = Array.FindIndex(menuList, x => x.Key.Equals(src));
            if (_ImageList == null)
                _ImageList = _Filter.ServiceObject.ServiceWrapper.GetImageList();
            if (_NavigationBar == null && !_Filter.ServiceObject.Settings.Other.HideAllNavigationBars)
            {
                //We need to add a new bar
                var scopeBar = new NavigationBarClient(_Filter, menuList, activeScope, _ImageList.Handle);
                // A third dropdown column is requested only when a menu list is supplied.
                mgr.AddDropdownBar(menuList != null ? 3 : 2, scopeBar);
                _DropdownBarManager = mgr;
                _NavigationBar = scopeBar;
                _NavigationBar.SelectedScopeChanged += ScopeBarSelectionChanged;
                _NavigationBar.SelectedLeafChanged += LeafBarSelectionChanged;
            }
        }
        else
        {
            _CurrentCodeWindow = null;
            // Swapping the field to null before disposing means only one caller gets the old bar,
            // so it is disposed at most once.
            var existing = Interlocked.Exchange(ref _NavigationBar, null);
            if (existing != null)
            {
                existing.Dispose();
                // Removal failures are ignored so losing focus never throws after the bar is
                // already disposed.
                try
                {
                    _DropdownBarManager?.RemoveDropdownBar();
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Leaf indices come from the bar, so the index is range-checked against the scope's function
    /// list before navigating to that function's start.
    /// </summary>
    private void LeafBarSelectionChanged(IBaseNavigationBar sender, IScopeItem scope, int leafIndex)
    {
        var container = scope.Tag as Navigator.FileModel.FileFunctions;
        if (container != null && leafIndex >= 0 && container.Functions != null && leafIndex < container.Functions.Count)
            _Filter.NavigateToOffset(container.Functions[leafIndex].Symbol.StartOffset, ProjectItem);
    }

    private void ScopeBarSelectionChanged(IBaseNavigationBar sender, IScopeItem scope)
    {
        var container = scope.Tag as Navigator.FileModel.FileFunctions;
        // A scope whose start and end offsets are both zero has no location to jump to, so
        // selecting it does nothing.
        if (container == null || (container.StartOffset == 0 && container.EndOffset == 0))
            return;

        _Filter.NavigateToOffset(container.StartOffset, ProjectItem);
    }

    public NavigationLocation CurrentLocation => _CurrentLevelInformation;
    public string DisplayName => _Filter.FilePath;

    public SourceInsights ProjectItem
    {
        get => _ActiveParsedSource;
        // Every assignment raises Refreshed with the new source, even when the value did not
        // change.
        private set
        {
            _ActiveParsedSource = value;
            Refreshed?.Invoke(this, new ChangeEventArgs.SourceSetEventArgs(value));
        }
    }

    public event EventHandler<ChangeEventArgs> Refreshed;

    /// <summary>
    /// Only a parse with class, jump and symbol tables replaces the stored context; the smart bar
    /// still receives the path and quote data on every call, even when parsed is null.
    /// </summary>
    internal void UpdateContext(IVsTextView pView, ITextBuffer buffer, SourceInsights parsed, string filePath)
    {
        if (parsed?.rdbInfo?.Classes != null && parsed?.rdbInfo?.Jumps != null && parsed?.rdbInfo.Symbols != null)
        {
            _ActiveFullParseContext = parsed.Locator;
            ProjectItem = parsed;
            try
            {
                // Bar setup errors are swallowed so a failed refresh does not stop the smart bar
                // context update below.
                ConfigureNavigationBar(pView);
            } catch
            {
            }
        }
        (_NavigationBar as ISmartNavigationBar)?.SetContext(_Filter?.CodeEngine?.ProjectPath, filePath, parsed?.Quotes, parsed?.Payload);
    }

    /// <summary>
    /// Rebuilds the scope list from the current parse and then selects the entry under the caret.
    /// </summary>
    private void ConfigureNavigationBar(IVsTextView pView)
    {
        var full = _ActiveFullParseContext;
        var scopeBar = _NavigationBar;
        if (full == null || scopeBar == null || pView == null)
            return;

        pView.GetCaretPos(out var l, out var c);

        var scopeList = full.Scopes.ArraySelect(x => new ScopeItem(x, _LevelConfig));
        // The configuration must know the new scopes so that toggling a view flag refreshes the
        // texts of these leaves.
        _LevelConfig.SetLeaves(scopeList);
        scopeBar.SetScopeList(scopeList, _LevelConfig);
        _CurrentLevelInformation = FindCurrentLevelInformation(new SourceCoordinates(l, c), pView, true, true);
    }

    /// <summary>
    /// Reports the location at pos and shows, on a smart bar, the resolved file when pos is on an
    /// include path; otherwise the target list is left empty.
    /// </summary>
    internal void ShowFileTarget(IVsTextView view, ITextBuffer buffer, SourceCoordinates pos)
    {
        _CurrentLevelInformation = FindCurrentLevelInformation(pos, view, true, false);

        try
        {
            (_NavigationBar as ISmartNavigationBar)?.SetTargetList(null);

            if (CppTokenizer.GetTokenCategory(buffer.GetToken(pos.Line, pos.CharOffset).Line) == CharClassifier.KeywordCategory.IncludePath)
            {
                var path = CppIntelliSenseSource.ResolveIncludePath(_Filter, view, pos.Line, pos.CharOffset);
                (_NavigationBar as ISmartNavigationBar)?.SetTargetList(new[] { new SimpleLeafItem(path, _Filter.ServiceObject.MapCustomImageIndex(CppLanguageServiceObject.CustomImageIndex.File), path) });
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Maps a position to the innermost scope and the first function whose range contains it,
    /// updates the bar, and returns a location only when that function also has an entry in the
    /// parse's symbol table.
    /// </summary>
    private NavigationLocation FindCurrentLevelInformation(SourceCoordinates coords, IVsTextView pView, bool updateLevelNavbar, bool updateCodeWindowNavBar)
    {
        var insights = ProjectItem;
        var nsc = _ActiveFullParseContext;
        if (insights == null || nsc == null)
            return null;
        var absoluteOffset = insights.GetOffset(coords, AdornmentSet.ParseOptions.IncludeIndentFromPreviousLine);
        if (absoluteOffset == -1)
            return null;
        int newActiveScope = -1;
        // Picks the containing scope with the greatest start offset, the innermost one: with a
        // namespace at 0..500 and a class at 100..300, offset 150 selects the class; on equal
        // starts the earlier scope stays.
        for (var i = 0; i < nsc.Scopes.Length; i++)
        {
            var cur = nsc.Scopes[i];
            if (cur.StartOffset <= absoluteOffset && cur.EndOffset >= absoluteOffset)
                if (newActiveScope == -1 || nsc.Scopes[newActiveScope].StartOffset < nsc.Scopes[i].StartOffset) //If there is an enclosing scope - always display the most specific level candidate
                    newActiveScope = i;
        }
        int activeScope = -1, activeLevel = -1;
        Navigator.SymbolInfo entity = null;
        // At most two passes: the second runs only when the first found no function, the caller
        // asked for a bar update, and the line yields a different offset.
        for (var pass = 0; pass < 2; pass++)
        {
            for (var i = 0; i < nsc.Scopes.Length; i++)
            {
                var cur = nsc.Scopes[i];

                for (var j = 0; j < cur.Functions.Count; j++)
                {
                    var l = cur.Functions[j];

                    // Scopes and their functions are scanned in list order, so the first range
                    // that contains the offset wins, even if a later one is narrower.
                    if (l.Symbol.StartOffset <= absoluteOffset && l.Symbol.EndOffset >= absoluteOffset)
                    {
                        activeScope = i;
                        activeLevel = j;
                        entity = l.Symbol;
                        break;
                    }
                }
                if (activeLevel != -1)
                    break;
            }
            if (activeLevel != -1)
                break;

            if (pass != 0 || !updateLevelNavbar)
                break;

            //If we failed to select a specific function, try moving the cursor to the first non-indentation character on the line
            //E.g. if the user just created a new function on a new line at the scope level, the enclosing namespace under which the new function will be (once the user enters it) will be shown.
            int alternativeAbsoluteOffset = -1;
            if (Microsoft.VisualStudio.ErrorHandler.Succeeded(pView.GetTextStream(coords.Line, 0, coords.Line, coords.CharOffset, out var pText)) && pText != null)
            {
                // IndexOf finds the first semicolon, so the retry happens only when that semicolon
                // is the last non-blank character before the caret.
                var semi = pText.IndexOf(';');
                if (semi != -1 && pText.Substring(semi + 1).Trim().Length == 0)
                {
                    //We want to handle cases like this:

                    //foo();   //<-- The user has just typed the semicolon
                    //|        //<-- The cursor is here
                    var leadingBlanks = IndentationHelper.GetLeadingWhitespace(pText).Length;
                    alternativeAbsoluteOffset = insights.GetOffset(new SourceCoordinates(coords.Line, leadingBlanks), AdornmentSet.ParseOptions.IncludeIndentFromPreviousLine);
                }
            }

            // Stops when no alternative exists or it equals the offset just tried, which would
            // give the same result.
            if (alternativeAbsoluteOffset == -1 || alternativeAbsoluteOffset == absoluteOffset)
                break;
            absoluteOffset = alternativeAbsoluteOffset;
        }

        // With no matching function, the bar falls back to the innermost containing scope, or else
        // to the last scope; this is -1 when there are no scopes.
        if (activeScope == -1)
            activeScope = (newActiveScope != -1 ? newActiveScope : nsc.Scopes.Length - 1);
        // The reported offset is the alternative one if the second pass ran.
        Refreshed?.Invoke(this, new ChangeEventArgs.LocationEventArgs(coords, absoluteOffset, entity));
        var pane = _NavigationBar;
        if (pane != null)
        {
            // When not updating directly, the selection change is posted through the backend
            // object's BeginInvoke instead of being run here.
            if (updateLevelNavbar)
                pane.UpdateActiveScope(activeScope, activeLevel);
            else
                _Filter.CodeEngine.BackendObject.BeginInvoke(new ThreadStart(() => pane.UpdateActiveScope(activeScope, activeLevel)));
        }
        if (entity != null && nsc.Symbols != null)
        {
            if (nsc.Symbols.TryGetValue(entity.Id, out var sourceCode))
                return new NavigationLocation
                {
                    Symbol = entity,
                    Info = sourceCode,
                    Source = insights
                };
            else
                return null;
        }
        else
            return null;
    }

    /// <summary>
    /// Runs at most once per manager: a stored cookie blocks further calls, and the settings can
    /// block creation entirely.
    /// </summary>
    internal void InstallSmartBar(IVsTextView pView)
    {
        if (_SmartNavigationCookie != null)
            return;

        if (!_Filter.ServiceObject.Settings.Other.ShowSmartNavigationBar || _Filter.ServiceObject.Settings.Other.HideAllNavigationBars)
            return;
        try
        {
            var nav = _Filter.ServiceObject.ServiceWrapper.CreateNavigationBar(pView, _CurrentCodeWindow, out _SmartNavigationCookie);
            if (nav != null)
            {
                nav.ToggleCodeJumpsAnnotations += ToggleAnnotations;
                nav.SetClangFormatFile(_Filter?.FormattingBackendName);
                // The smart bar replaces any dropdown bar, so the old one is disposed and removed
                // before the field is overwritten.
                if (_NavigationBar != null)
                {
                    _NavigationBar.Dispose();
                    try
                    {
                        _DropdownBarManager?.RemoveDropdownBar();
                    }
                    catch
                    {
                    }
                }
                _NavigationBar = nav;
                _NavigationBar.SelectedScopeChanged += ScopeBarSelectionChanged;
                _NavigationBar.SelectedLeafChanged += LeafBarSelectionChanged;
                nav.QuickButtonPressed += OnQuickButtonPressed;
                nav.GoToLineRequested += Nav_GoToLineRequested;
                // Fills the new bar at once with the parse already held, if any.
                ConfigureNavigationBar(pView);
            }
        }
        catch
        {
        }
    }

    private void Nav_GoToLineRequested(object sender, string filePath, int line, int col)
    {
        _Filter.ServiceObject.OpenLocation(filePath, line, col);
    }

    /// <summary>
    /// The Code Explorer button acts even without a resolved symbol, passing a null id; other
    /// buttons navigate to a resolved symbol, or else open a file path stored as the tag.
    /// </summary>
    private void OnQuickButtonPressed(IBaseNavigationBar sender, QuickButtonType type, ILeafItem item)
    {
        var ctx = item?.Tag as ProjectJalsaVioBackend.ResolvedSymbol;
        if (type == QuickButtonType.CodeExplorer)
        {
            ShowEntityInCodeExplorer(ctx?.Symbol.m_EntityID);
        }
        else if (ctx != null)
        {
            _Filter.StartNavigation(ctx.Symbol, LanguageServiceProviders.TriggerKind.Hover);
        }
        else if (item?.Tag is string path)
        {
            // Line and column of -1 are passed when only the file is known.
            _Filter.ServiceObject.OpenLocation(path, -1, -1);
        }
    }

    /// <summary>
    /// Runs through the service object's BeginInvoke, so the target list and the Targets event
    /// arrive later, not within this call.
    /// </summary>
    public void ShowLocations(ProjectJalsaVioBackend.ResolvedSymbol[] entities)
    {
        _Filter.ServiceObject.BeginInvoke(new ThreadStart(() =>
        {
            if (_NavigationBar is ISmartNavigationBar smart)
                smart.SetTargetList(entities.ArraySelect(x => new SimpleLeafItem(x.SymbolText, (int)CppCompletionSet.MapTokenCategory(x.Symbol.Kind) * 6, x)));
            Refreshed?.Invoke(this, new ChangeEventArgs.TargetsEventArgs(entities));
        }));
    }

    /// <summary>
    /// Each step has its own exception handling, so a failure removing the bar still lets the
    /// cookie be released and the Disposed event be raised.
    /// </summary>
    public void Dispose()
    {
        try
        {
            if (_NavigationBar != null)
            {
                _NavigationBar.Dispose();
                try
                {
                    _DropdownBarManager?.RemoveDropdownBar();
                }
                catch
                {
                }
            }
            _NavigationBar = null;
        }
        catch
        {
        }

        Disposable.Dispose(ref _SmartNavigationCookie);

        try
        {
            Refreshed?.Invoke(this, new ChangeEventArgs.DisposedEventArgs());
        }
        catch
        {
        }
    }

    public void NavigateTo(SourceCoordinates location)
    {
        _Filter.NavigateToCoordinates(location);
    }

    public SourceText GetSettings()
    {
        return _Filter.GetSourceText();
    }

    /// <summary>
    /// Looks up the symbol at the given line in the session's master translation unit and starts
    /// navigation with the caller's trigger kind.
    /// </summary>
    public void Register(string filePath, uint line, LanguageServiceProviders.TriggerKind kind)
    {
        var lookup = _Filter.CodeEngine.GetSymbolAt(_Filter.MasterTU, filePath, line, false);
        _Filter.StartNavigation(lookup, kind);
    }

    public ProjectJalsaVioBackend.ResolvedSymbol ResolveSession(SymbolLookup lookup, ExpressionMode mode)
    {
        return _Filter.CodeEngine.ResolveSymbol(_Filter.MasterTU, lookup, mode, true);
    }

    public SymbolLookup CreateRequest(uint line, string path, bool flag)
    {
        return _Filter.GetEntityMetadata(line, path, flag);
    }

    public Value[] Translate(string[] pathList)
    {
        return _Filter.CodeEngine.QueryHeaderInfos(_Filter.MasterTU, _Filter.FilePath, pathList);
    }

    public EvaluatorContext CreateBuilder()
    {
        return _Filter.CodeEngine.CreateSourceTextProvider();
    }

    public SourceSearch Config => _Filter.ServiceObject.RefactorScriptManager;

    private void ToggleAnnotations()
    {
        _Filter?.ToggleCodeJumpsAnnotations();
    }

    /// <summary>
    /// Supplies the checkable leaf display options and formats function entries according to them.
    /// </summary>
    private class ViewConfiguration : IViewConfiguration
    {
        NavigationBarManager _Parent;
        /// <summary>
        /// Order here is the order in which LeafFlags exposes the options: arguments, templates, as
        /// declared.
        /// </summary>
        readonly IViewFlag[] _LeafFlags;
        readonly ViewFlag _ShowTemplateArguments, _ShowFunctionArguments, _ShowNonNormalizedSignatures;
        ScopeItem[] _KnownScopes;

        public IViewFlag[] LeafFlags => _LeafFlags;
        public CppLanguageServiceSettings Settings => _Parent._Filter.ServiceObject.Settings;

        /// <summary>
        /// Raises a text change on every function leaf of the current scopes so bound views re-read
        /// the text with the new flag values.
        /// </summary>
        void Refresh(ViewFlag sender)
        {
            foreach (var scope in _KnownScopes.EnsureNotNull())
                foreach (var nested in scope.Leaves.EnsureNotNull().OfType<EntityLeafItem>())
                    nested.RefreshText();
        }

        public ViewConfiguration(NavigationBarManager parent)
        {
            _Parent = parent;

            _ShowTemplateArguments = new ViewFlag(this, "templates",
                x => x.NavigationBar.ShowTemplateArguments,
                (x, v) => x.NavigationBar.ShowTemplateArguments = v);

            _ShowFunctionArguments = new ViewFlag(this, "arguments",
                x => x.NavigationBar.ShowFunctionArguments,
                (x, v) => x.NavigationBar.ShowFunctionArguments = v);

            _ShowNonNormalizedSignatures = new ViewFlag(this, "as declared",
                x => x.NavigationBar.ShowNavigationBarItemsAsDeclared,
                (x, v) => x.NavigationBar.ShowNavigationBarItemsAsDeclared = v);

            _LeafFlags = new[] { _ShowFunctionArguments, _ShowTemplateArguments, _ShowNonNormalizedSignatures };
        }

        public void SetLeaves(ScopeItem[] scopes)
        {
            _KnownScopes = scopes;
        }

        /// <summary>
        /// A stored declared signature wins when "as declared" is on; otherwise flags are combined,
        /// e.g. templates off and arguments on for a non-normalized span gives only
        /// NoTemplateArguments.
        /// </summary>
        public string GetLeafText(Navigator.FileModel.FunctionSpan f)
        {
            if (_ShowNonNormalizedSignatures.IsChecked && f.Signature != null)
                return f.Signature;

            var flags = MemberFlags.None;
            if (f.NormalizedParameters)
                flags |= MemberFlags.UseNormalizedParametersFromConsumer;
            if (!_ShowTemplateArguments.IsChecked)
                flags |= MemberFlags.NoTemplateArguments;
            if (!_ShowFunctionArguments.IsChecked)
                flags |= MemberFlags.NoParameters;
            var icr = f.Info;
            return icr.GetFormattedName(flags);
        }

        private class ViewFlag : NotifyPropertyChangedImpl, IViewFlag
        {
            readonly ViewConfiguration _Parent;
            readonly string _Name;
            readonly Func<CppLanguageServiceSettings, bool> _Getter;
            readonly Action<CppLanguageServiceSettings, bool> _Setter;
            public string Text => _Name;

            /// <summary>
            /// The value is read from the shared settings on each access, so nothing is cached in
            /// the flag itself.
            /// </summary>
            public bool IsChecked { get => _Getter(_Parent.Settings);
                set
                {
                    // The setting is written and saved before Refresh, so leaf texts recomputed
                    // there already see the new value.
                    _Setter(_Parent.Settings, value);
                    _Parent.Settings.Save();
                    OnPropertyChanged(nameof(IsChecked));
                    _Parent.Refresh(this);
                } }

            public ViewFlag(ViewConfiguration parent, string name, Func<CppLanguageServiceSettings, bool> getter, Action<CppLanguageServiceSettings, bool> setter)
            {
                _Parent = parent;
                _Name = name;
                _Getter = getter;
                _Setter = setter;
            }
        }
    }

    /// <summary>
    /// Function entry whose text is recomputed from the configuration on each read rather than
    /// stored.
    /// </summary>
    private class EntityLeafItem : NotifyPropertyChangedImpl, ILeafItem
    {
        Navigator.FileModel.FunctionSpan _Span;
        ViewConfiguration _Parent;
        public EntityLeafItem(Navigator.FileModel.FunctionSpan span, ViewConfiguration levelViewConfiguration)
        {
            _Span = span;
            _Parent = levelViewConfiguration;
        }

        public int ImageIndex => (int)CppCompletionSet.MapTokenCategory(_Span.Symbol.Kind) * 6;
        public string Text => _Parent.GetLeafText(_Span);
        public object Tag => _Span;

        /// <summary>
        /// Raises PropertyChanged for Text only; the text itself is produced on the next read.
        /// </summary>
        public void RefreshText()
        {
            OnPropertyChanged(nameof(Text));
        }
    }

    /// <summary>
    /// Serves both as a scope entry and as a leaf, with one leaf per function built once at
    /// construction; its tag is the FileFunctions that the selection handlers cast back.
    /// </summary>
    private class ScopeItem : NotifyPropertyChangedImpl, IScopeItem, ILeafItem
    {
        Navigator.FileModel.FileFunctions _Functions;

        public ScopeItem(Navigator.FileModel.FileFunctions functions, ViewConfiguration levelViewConfiguration)
        {
            _Functions = functions;
            Leaves = functions.Functions.ArraySelect(x => new EntityLeafItem(x, levelViewConfiguration));
        }

        public ILeafItem[] Leaves { get; }

        public int ImageIndex
        {
            get
            {
                // Scopes of a class kind that have a scope get a fixed image index; all others use
                // the category mapping.
                if (_Functions.HasScope && CodeQueries.IsClassKind(_Functions.Kind))
                    return 84;
                return (int)CppCompletionSet.MapTokenCategory(_Functions.Kind) * 6;
            }
        }

        public string Text => _Functions.Name;
        public object Tag => _Functions;
    }

    /// <summary>
    /// Fixed leaf used for targets and include files; its values never change after construction.
    /// </summary>
    private class SimpleLeafItem : NotifyPropertyChangedImpl, ILeafItem
    {
        readonly int _ImageIndex;
        readonly string _Text;
        readonly object _Tag;

        public SimpleLeafItem(string text, int imageIndex, object tag)
        {
            _Text = text;
            _ImageIndex = imageIndex;
            _Tag = tag;
        }

        public int ImageIndex => _ImageIndex;
        public string Text => _Text;
        public object Tag => _Tag;
    }

    /// <summary>
    /// Result of a location lookup: the matched function symbol, its entry from the parse's symbol
    /// table, and the parsed source it came from.
    /// </summary>
    public class NavigationLocation
    {
        public Navigator.SymbolInfo Symbol;
        public DebugData.SymbolInfo Info;
        public SourceInsights Source;
    }
}
