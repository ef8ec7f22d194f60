/*
 * Completion set that hands most of its decisions to the DeclarationSet behind a
 * DeclarationsAdapter and uses the base CompletionSet when that set declines. Init first swaps one
 * character before the caret, then picks which view the base class works against. That is either
 * the real view, or an InnerViewProxy that forwards every call except UpdateCompletionStatus. That
 * call is rerouted to InvokeCompletionSession, so the declaration set opens its own completion
 * session at the caret's screen point. OnCommit lets the set handle a commit first and guards
 * against re-entry. GetInitialExtent works out the word range itself when the language service
 * holds a completion context for the view.
 */
using System;
using System.Windows.Forms;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.TextManager.Interop;
using System.Drawing;
using System.Threading;

internal class CompletionSetSession : CompletionSet, ICompletionHost
{
    /// <summary>
    /// Null when the declarations given to Init are not a DeclarationsAdapter; the null-conditional
    /// calls in Init depend on this.
    /// </summary>
    DeclarationsAdapter _decls;
    private readonly ImageList _imageList;
    /// <summary>
    /// Session returned by the declaration set's Invoke; it is disposed before a new one replaces
    /// it.
    /// </summary>
    private CompletionHandle _completionSession;
    /// <summary>
    /// True only while Source.Invoke runs; OnCommit reads it to clear selectVal for commits that
    /// arrive during that call.
    /// </summary>
    private bool _invokingCompletionSession;
    private bool _completeWord;
    private IVsTextView _filterView;
    /// <summary>
    /// True when the language service has a completion context for the view; then the real view is
    /// used and GetInitialExtent computes the extent itself.
    /// </summary>
    private bool _replaceFilterView;
    /// <summary>
    /// Set by RequestDismiss and read right after base.Init to dismiss the set.
    /// </summary>
    private bool _disable_replace_filter;

    /// <summary>
    /// Nonzero while the declaration set's OnCommit runs; a nested OnCommit then returns S_OK and
    /// does nothing.
    /// </summary>
    private int _insideOnCommit;
    private readonly DravidorLanguageService _languageService;


    public CompletionSetSession(ImageList imageList, CodeSource source)
        : base(imageList, source)
    {
        _imageList = imageList;

        _languageService = source.LanguageService as DravidorLanguageService;
    }

    public override void Init(IVsTextView textView, Declarations decls, bool completeWord)
    {
        _decls = decls as DeclarationsAdapter;

        // With no source, an empty CommonPrefix is used; ApplyInitialReplacement returns at once
        // when Original or Replacement is null.
        this.ApplyInitialReplacement(textView, _decls?.Source?.GetContext() ?? new CommonPrefix());

        _completeWord = completeWord;

        // The previous session reference and HasCommitted are reset on every Init.
        _completionSession = null;

        HasCommitted = false;

        _replaceFilterView = _languageService.RetrieveCompletionContext(textView) != null;

        // The proxy is used only when no stored context exists, an adapter is present and its
        // source asks for a filter view.
        if ( _replaceFilterView || null == _decls || !_decls.Source.UseFilterView() )
        {
            _filterView = textView;
        }
        else
        {
            _filterView = new InnerViewProxy ( textView, this );
        }

        _disable_replace_filter = false;

        // Exceptions from base.Init are swallowed. If RequestDismiss was called while base.Init
        // ran, the set is dismissed right after.
        try
        {
            base.Init(_filterView, decls, completeWord);
        }
        catch
        {
        }

        if ( _disable_replace_filter )
        {
            Dismiss ( );
        }
    }

    /// <summary>
    /// Reads the single character just before the caret and, if it equals context.Original,
    /// replaces it on that line with context.Replacement and then reports both strings to the
    /// source's RestoreContext. Example: with the caret at column 5, the text from column 4 to 5 is
    /// compared. Any failure or exception leaves the text unchanged.
    /// </summary>
    private void ApplyInitialReplacement(IVsTextView textView, CommonPrefix context)
    {
        if ( null == context.Original || null == context.Replacement ) return;

        try
        {
            int line, column;

            // A column below 1 means there is no character before the caret to compare.
            if ( ErrorHandler.Failed (textView.GetCaretPos(out line, out  column)) || column < 1 )
            {
                return;
            }

            String text;

            if ( ErrorHandler.Failed (textView.GetTextStream(line, column - 1, line, column, out text)) || text != context.Original )
            {
                return;
            }

            textView.ReplaceTextOnLine (line, column - 1, 1, context.Replacement, 2 ); 

            _decls?.Source?.RestoreContext(context.Original, context.Replacement);
        }
        catch
        {
        }
    }

    public void RequestDismiss()
    {
        _disable_replace_filter = true;
    }

    /// <summary>
    /// Disposes any current session, so a null completionSet just closes it. Otherwise it turns the
    /// start of the initial extent into a screen point and asks the source to open a session there.
    /// The third value from GetInitialExtent is overwritten by the line height, and the completors
    /// flags are not used.
    /// </summary>
    int InvokeCompletionSession(IVsTextView vsTextView, IVsCompletionSet completionSet, uint completors)
    {
        if ( null != _completionSession )
        {
            ((IDisposable)_completionSession).Dispose ( );
        }

        _completionSession = null;

        if ( null != completionSet )
        {
            int line, column, defaultHeight;
            GetInitialExtent(out line, out column, out defaultHeight);

            POINT[] points = new POINT[1];

            ErrorHandler.ThrowOnFailure ( vsTextView.GetPointOfLineColumn(line, column, points) );

            ErrorHandler.ThrowOnFailure ( vsTextView.GetLineHeight(out defaultHeight) );

            try
            {
                // The flag is cleared in finally, so an exception from Invoke cannot leave
                // OnCommit seeing a session as still being opened.
                _invokingCompletionSession = true;
                _completionSession = _decls.Source.Invoke ( vsTextView, completionSet, new Point(points[0].x, points[0].y), defaultHeight, _imageList, _completeWord );
            }
            finally
            {
                _invokingCompletionSession = false;
            }
        }

        return VSConstants.S_OK;
    }

    bool _hasCommitted;
    public bool HasCommitted
    {
        get { return _hasCommitted; }
        private set { _hasCommitted = value; }
    }

    /// <summary>
    /// A commit is handed to the source when the adapter accepts the character as a commit
    /// character, or when the character is 0. If the source handles it, HasCommitted is set and
    /// S_OK returned. In every other case, including exceptions, the base class handles it.
    /// </summary>
    public override int OnCommit(string textSoFar, int index, int commitLength, ushort commitCharacter, out string selectVal)
    {
        if ( _insideOnCommit != 0 )
        {
            selectVal = null;
            return VSConstants.S_OK;
        }

        try
        {
            if ( _decls.IsCommitChar(textSoFar, commitLength, (char)commitCharacter) || commitCharacter == 0 )
            {
                Interlocked.Increment ( ref _insideOnCommit );

                try
                {
                    if ( _decls.Source.OnCommit ( _filterView, textSoFar, index, commitLength, (char)commitCharacter, out selectVal) )
                    {
                        HasCommitted = true;

                        // While this set's own session exists or is being opened, no item is
                        // selected by the base list.
                        if ( _completionSession != null || _invokingCompletionSession )
                                selectVal = null;

                        return VSConstants.S_OK;
                    }
                }
                finally
                {
                    Interlocked.Decrement ( ref _insideOnCommit );
                }
            }
        }
        catch
        {
        }

        // Reached when the character is not a commit character, the source declines, or an
        // exception was swallowed.
        return base.OnCommit(textSoFar, index, commitLength, commitCharacter, out selectVal);
    }

    /// <summary>
    /// With a stored context, the extent is the previous word at the caret. A status of 1 (S_FALSE)
    /// means no word was found, so the extent is empty at the caret; for example, caret column 7
    /// gives start = end = 7. The status from GetWordExtent is returned either way.
    /// </summary>
    public override int GetInitialExtent(out int line, out int startIndex, out int endIndex)
    {
        if ( _replaceFilterView )
        {
            int column;

            ErrorHandler.ThrowOnFailure(_filterView.GetCaretPos(out line, out column));
 
            TextSpan[] ret = new TextSpan[1];

            int status = _filterView.GetWordExtent(line, column, (uint)WORDEXTFLAGS.WORDEXT_PREVIOUS, ret);

            if ( 1 == status )
            {
                startIndex = endIndex = column;
            }
            else
            {
                startIndex = ret[0].iStartIndex;
                endIndex = ret[0].iEndIndex;
            }

            return status;
        }

        return base.GetInitialExtent(out line, out startIndex, out endIndex);
    }

    /// <summary>
    /// View wrapper given to base.Init, so the base class's request to show its completion list
    /// ends up in InvokeCompletionSession on the real view. All other members pass straight to
    /// InnerView.
    /// </summary>
    private class InnerViewProxy : IVsTextView
    {
        public readonly IVsTextView InnerView;
        readonly CompletionSetSession _set;

        public InnerViewProxy(IVsTextView parent, CompletionSetSession set)
        {
            _set = set;

            InnerView = parent;
        }

        public int AddCommandFilter(IOleCommandTarget pCmdTrg, out IOleCommandTarget ppNextCmdTrg)
        {
            return InnerView.AddCommandFilter(pCmdTrg, out ppNextCmdTrg);
        }
        public int CenterColumns(int line, int leftCol, int visibleCols)
        {
            return InnerView.CenterColumns(line, leftCol, visibleCols);
        }
        public int CenterLines(int topLine, int visibleLines)
        {
            return InnerView.CenterLines(topLine, visibleLines);
        }
        public int ClearSelection(int fMoveToAnchor)
        {
            return InnerView.ClearSelection(fMoveToAnchor);
        }
        public int CloseView()
        {
            return InnerView.CloseView();
        }
        public int EnsureSpanVisible(TextSpan span)
        {
            return InnerView.EnsureSpanVisible(span);
        }
        public int GetBuffer(out IVsTextLines ppBuffer)
        {
            return InnerView.GetBuffer(out ppBuffer);
        }
        public int GetCaretPos(out int piLine, out int piColumn)
        {
            return InnerView.GetCaretPos(out piLine, out piColumn);
        }
        public int GetLineAndColumn(int iPos, out int piLine, out int piIndex)
        {
            return InnerView.GetLineAndColumn(iPos, out piLine, out piIndex);
        }
        public int GetLineHeight(out int piLineHeight)
        {
            return InnerView.GetLineHeight(out piLineHeight);
        }
        public int GetNearestPosition(int iLine, int iIndex, out int piPos, out int piVirtualSpaces)
        {
            return InnerView.GetNearestPosition(iLine, iIndex, out piPos, out piVirtualSpaces);
        }
        public int GetPointOfLineColumn(int iLine, int iIndex, POINT[] ppt)
        {
            return InnerView.GetPointOfLineColumn(iLine, iIndex, ppt);
        }
        public int GetScrollInfo(int iBar, out int piMinUnit, out int piMaxUnit, out int piVisibleUnits, out int piFirstVisibleUnit)
        {
            return InnerView.GetScrollInfo(iBar, out piMinUnit, out piMaxUnit, out piVisibleUnits, out piFirstVisibleUnit);
        }
        public int GetSelectedText(out string pbstrText)
        {
             return InnerView.GetSelectedText(out pbstrText);
        }
        public int GetSelection(out int piAnchorLine, out int piAnchorCol, out int piEndLine, out int piEndCol)
        {
            return InnerView.GetSelection(out piAnchorLine, out piAnchorCol, out piEndLine, out piEndCol);
        }
        public int GetSelectionDataObject(out Microsoft.VisualStudio.OLE.Interop.IDataObject ppIDataObject)
        {
            return InnerView.GetSelectionDataObject(out ppIDataObject);
        }
        public int GetSelectionSpan(TextSpan[] pSpan)
        {
            return InnerView.GetSelectionSpan(pSpan);
        }
        public int GetTextStream(int iTopLine, int iTopIndex, int iBottomLine, int iBottomIndex, out string pbstrText)
        {
            return InnerView.GetTextStream(iTopLine, iTopIndex, iBottomLine, iBottomIndex,out pbstrText);
        }
        public IntPtr GetWindowHandle()
        {
            return InnerView.GetWindowHandle();
        }
        public int GetWordExtent(int iLine, int iIndex, uint dwFlags, TextSpan[] pSpan)
        {
            return InnerView.GetWordExtent(iLine, iIndex, dwFlags, pSpan);
        }
        public int HighlightMatchingBrace(uint dwFlags, uint cSpans, TextSpan[] rgBaseSpans)
        {
            return InnerView.HighlightMatchingBrace(dwFlags, cSpans, rgBaseSpans);
        }
        public int Initialize(IVsTextLines pBuffer, IntPtr hwndParent, uint InitFlags, INITVIEW[] pInitView)
        {
            return InnerView.Initialize(pBuffer, hwndParent, InitFlags, pInitView);
        }
        public int PositionCaretForEditing(int iLine, int cIndentLevels)
        {
            return InnerView.PositionCaretForEditing(iLine, cIndentLevels);
        }
        public int RemoveCommandFilter(IOleCommandTarget pCmdTrg)
        {
            return InnerView.RemoveCommandFilter(pCmdTrg);
        }
        public int ReplaceTextOnLine(int iLine, int iIndex, int iReplaceLen, string pszText, int iNewLen)
        {
             return InnerView.ReplaceTextOnLine(iLine, iIndex, iReplaceLen, pszText, iNewLen);
        }
        public int RestrictViewRange(int iMinLine, int iMaxLine, IVsViewRangeClient pClient)
        {
             return InnerView.RestrictViewRange(iMinLine, iMaxLine, pClient);
        }
        public int SendExplicitFocus()
        {
            return InnerView.SendExplicitFocus();
        }
        public int SetBuffer(IVsTextLines pBuffer)
        {
            return InnerView.SetBuffer(pBuffer);
        }
        public int SetCaretPos(int iLine, int iColumn)
        {
            return InnerView.SetCaretPos(iLine, iColumn);
        }
        public int SetScrollPosition(int iBar, int iFirstVisibleUnit)
        {
            return InnerView.SetScrollPosition(iBar, iFirstVisibleUnit);
        }
        public int SetSelection(int iAnchorLine, int iAnchorCol, int iEndLine, int iEndCol)
        {
             return InnerView.SetSelection(iAnchorLine, iAnchorCol, iEndLine, iEndCol);
        }
        public int SetSelectionMode(TextSelMode iSelMode)
        {
             return InnerView.SetSelectionMode(iSelMode);
        }
        public int SetTopLine(int iLine)
        {
            return InnerView.SetTopLine(iLine);
        }
        /// <summary>
        /// The only member not forwarded: the call goes to the owning set with the wrapped view.
        /// </summary>
        public int UpdateCompletionStatus(IVsCompletionSet pCompSet, uint dwFlags)
        {
            return _set.InvokeCompletionSession(InnerView, pCompSet, dwFlags);
        }
        public int UpdateTipWindow(IVsTipWindow pTipWindow, uint dwFlags)
        {
            return InnerView.UpdateTipWindow(pTipWindow, dwFlags);
        }
        public int UpdateViewFrameCaption()
        {
            return InnerView.UpdateViewFrameCaption();
        }
        public TextSelMode GetSelectionMode()
        {
            return InnerView.GetSelectionMode();
        }
    };
}
