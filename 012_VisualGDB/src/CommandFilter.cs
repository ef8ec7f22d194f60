/*
 * Puts itself into a text view's command chain and answers the parameter-info, complete-word and
 * member-list commands itself once a pending context with a trigger has been stored. In that case
 * those commands go to the trigger's ShowCompletionOrTip and never reach the rest of the chain.
 * Every other command is forwarded to the next target. After a typed character has passed through,
 * the trigger is called again with NoOp. Until SetPendingContext has been called, every command is
 * forwarded unchanged, and Dispose takes the filter back out of the chain.
 */
using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.TextManager.Interop;

internal class CommandFilter : IOleCommandTarget, IVsTextViewFilter, IDisposable
{
    /// <summary>
    /// Next target in the chain, given back by AddCommandFilter. It is null after Dispose, and Exec
    /// and QueryStatus then return E_FAIL.
    /// </summary>
    private IOleCommandTarget _next;
    private readonly IVsTextView _view;
    private readonly DravidorLanguageService _source;
    /// <summary>
    /// Only SetPendingContext assigns this, and each call replaces the whole object; nothing in
    /// this class sets it back to null.
    /// </summary>
    private PendingContext _pendingContext;

    public CommandFilter(DravidorLanguageService service, IVsTextView view)
    {
        _view = view;
        _source = service;

        // Registration happens in the constructor, and a failing HRESULT throws, so a constructed
        // filter is always in the view's chain.
        ErrorHandler.ThrowOnFailure(view.AddCommandFilter(this, out _next));
    }

    public int Exec(ref Guid pguidCmdGroup, uint commandID, uint data, IntPtr pvaIn, IntPtr pvaOut)
    {
        if ( null == _next ) return VSConstants.E_FAIL;

        // The context is read once, so the checks before and after forwarding use the same object
        // even if SetPendingContext runs during _next.Exec.
        var d = _pendingContext;

        if ( null != d && null != d.Trigger && pguidCmdGroup == VsMenus.guidStandardCommandSet2K )
        {
            switch((VSConstants.VSStd2KCmdID)commandID)
            {
                case VSConstants.VSStd2KCmdID.PARAMINFO :
                    // PARAMINFO maps to FilterState.Enter, while COMPLETEWORD and SHOWMEMBERLIST
                    // map to FilterState.ShowSession; returning S_OK here keeps the next target
                    // from also handling the command.
                    d.Trigger.ShowCompletionOrTip ( d, FilterState.Enter );
                    return VSConstants.S_OK;
                case VSConstants.VSStd2KCmdID.COMPLETEWORD :
                case VSConstants.VSStd2KCmdID.SHOWMEMBERLIST :
                    d.Trigger.ShowCompletionOrTip ( d, FilterState.ShowSession );
                    return VSConstants.S_OK;
                default:
                    break;
            }
        }

        // Any command not intercepted above, including every command while no trigger is set, goes
        // to the next target, and its status is what Exec returns.
        int status = _next.Exec(ref pguidCmdGroup, commandID, data, pvaIn, pvaOut);

        // This runs only after the next target has processed TYPECHAR, so the trigger is called
        // once the character has been handled.
        if ( null != d && null != d.Trigger && pguidCmdGroup == VsMenus.guidStandardCommandSet2K && commandID == (uint)VSConstants.VSStd2KCmdID.TYPECHAR )
        {
            d.Trigger.ShowCompletionOrTip ( d, FilterState.NoOp );
        }

        return status;
    }

    public int QueryStatus(ref Guid pguidCmdGroup, uint cCmds, OLECMD[] prgCmds, IntPtr pCmdText)
    {
        if ( null == _next ) return VSConstants.E_FAIL;

        // The next target answers first; the loop below then marks the three intercepted commands
        // as supported and enabled whatever that target reported, while its return code is kept.
        int queryStatus = _next.QueryStatus(ref pguidCmdGroup, cCmds, prgCmds, pCmdText);

        if ( pguidCmdGroup == VsMenus.guidStandardCommandSet2K )
        {
            for ( int i = 0; i < prgCmds.Length; ++i )
            {
                var id = (VSConstants.VSStd2KCmdID)prgCmds[i].cmdID;
        
                if ( id == VSConstants.VSStd2KCmdID.PARAMINFO || id == VSConstants.VSStd2KCmdID.COMPLETEWORD || id == VSConstants.VSStd2KCmdID.SHOWMEMBERLIST )
                {
                    prgCmds[i].cmdf = (uint)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_ENABLED); 
                }
            }
        }

        return queryStatus;
    }

    #region IVsTextViewFilter

    public int GetDataTipText(TextSpan[] pSpan, out string pbstrText)
    {
        pbstrText = null;
        return VSConstants.E_NOTIMPL;
    }

    public int GetPairExtents(int line, int index, TextSpan[] pSpan)
    {
        return VSConstants.E_NOTIMPL;
    }

    public int GetWordExtent(int line, int index, uint flags, TextSpan[] pSpan)
    {
        return VSConstants.E_NOTIMPL;
    }

    #endregion

    /// <summary>
    /// The null check makes a second Dispose do nothing, and it ensures the filter is removed from
    /// the view only once.
    /// </summary>
    public void Dispose()
    {
        if ( null != _next )
        {
            _view.RemoveCommandFilter(this);
            _next = null;
        }
    }

    public void OnFilterChanged(bool replace, int liveEditId, int liveEditOffset)
    {
    }

    /// <summary>
    /// Plain holder for what SetPendingContext receives; Exec passes it whole to the trigger.
    /// </summary>
    public class PendingContext
    {
        public string Text;
        public ColorizeContext Trigger;
        public IVsTextLines Buffer; 
        public TextSpan[] Spans;
        public object State;
        public IVsTextView View;
    }

    public void SetPendingContext ( string text, ColorizeContext trigger, IVsTextLines buffer, TextSpan[] span, object state )
    {
        // View is always this filter's own view, not a value from the caller.
        _pendingContext = new PendingContext { Text = text, Trigger = trigger, Buffer = buffer, Spans = span, State = state, View = _view };
    }
}
