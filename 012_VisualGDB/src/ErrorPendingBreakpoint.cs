/*
 * Stands in for a breakpoint request that could not become a real breakpoint, and carries only the
 * request and an error message. Bind binds nothing: it sends a BreakpointErrorEvent naming this
 * object. The debugger then reads the error back through this same object, which also acts as the
 * error breakpoint and the error resolution. Enable and Delete succeed without doing anything,
 * while condition, pass count, virtualization and bound-breakpoint enumeration return E_FAIL.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using VisualGDB;

internal class ErrorPendingBreakpoint : ComHelperBase, IDebugPendingBreakpoint2, IDebugErrorBreakpoint2, IDebugErrorBreakpointResolution2
{
    /// <summary>
    /// Exposes the base enumerator helper through the error-breakpoint enumeration interface; each
    /// member forwards to the helper member of the same name.
    /// </summary>
    private class ErrorBreakpointEnum : EnumHelperBase<IDebugErrorBreakpoint2, IEnumDebugErrorBreakpoints2>, IEnumDebugErrorBreakpoints2
    {
        int IEnumDebugErrorBreakpoints2.Next(uint celt, IDebugErrorBreakpoint2[] rgelt, ref uint pceltFetched)
        {
            return Next(celt, rgelt, ref pceltFetched);
        }

        int IEnumDebugErrorBreakpoints2.Skip(uint celt)
        {
            return Skip(celt);
        }

        int IEnumDebugErrorBreakpoints2.Reset()
        {
            return Reset();
        }

        int IEnumDebugErrorBreakpoints2.Clone(out IEnumDebugErrorBreakpoints2 ppEnum)
        {
            return Clone(out ppEnum);
        }

        int IEnumDebugErrorBreakpoints2.GetCount(out uint pcelt)
        {
            return GetCount(out pcelt);
        }
    }

    private string message;
    private GDBDebugEngine engine;
    private IDebugBreakpointRequest2 breakpointRequest;

    public ErrorPendingBreakpoint(
        GDBDebugEngine debugEngine, 
        IDebugBreakpointRequest2 breakpointRequest, 
        string message)
    {
        this.engine = debugEngine;
        this.breakpointRequest = breakpointRequest;
        this.message = message;
    }

    #region IDebugPendingBreakpoint2 members

    public int Bind()
    {
        // The event carries this object, which the debugger queries as IDebugErrorBreakpoint2 to
        // get the message.
        engine.Send(new BreakpointErrorEvent(this), false);
        return VSConstants.S_OK;
    }

    public int CanBind(out IEnumDebugErrorBreakpoints2 ppErrorEnum)
    {
        ppErrorEnum = null;
        return VSConstants.S_OK;
    }

    public int Delete()
    {
        return VSConstants.S_OK;
    }

    public int Enable(int fEnable)
    {
        return VSConstants.S_OK;
    }

    public int EnumBoundBreakpoints(out IEnumDebugBoundBreakpoints2 ppEnum)
    {
        ppEnum = null;
        // There are no bound breakpoints to list, so enumeration fails and yields null.
        return VSConstants.E_FAIL;
    }

    public int EnumErrorBreakpoints(enum_BP_ERROR_TYPE bpErrorType, out IEnumDebugErrorBreakpoints2 ppEnum)
    {
        // The error type filter is ignored; the enumerator always holds this object as its single
        // error.
        ppEnum = new ErrorBreakpointEnum() { breakpoint = this };
        return VSConstants.S_OK;
    }

    public int GetBreakpointRequest(out IDebugBreakpointRequest2 ppBPRequest)
    {
        ppBPRequest = breakpointRequest;
        return VSConstants.S_OK;
    }

    public int GetState(PENDING_BP_STATE_INFO[] pState)
    {
        // Reports no pending state, neither enabled nor disabled.
        pState[0].state = enum_PENDING_BP_STATE.PBPS_NONE;
        return VSConstants.S_OK;
    }

    public int SetCondition(BP_CONDITION bpCondition)
    {
        return VSConstants.E_FAIL;
    }

    public int SetPassCount(BP_PASSCOUNT bpPassCount)
    {
        return VSConstants.E_FAIL;
    }

    public int Virtualize(int fVirtualize)
    {
        return VSConstants.E_FAIL;
    }

    #endregion

    #region IDebugErrorBreakpoint2 members

    public int GetBreakpointResolution(out IDebugErrorBreakpointResolution2 ppErrorResolution)
    {
        ppErrorResolution = this;
        return VSConstants.S_OK;
    }

    public int GetPendingBreakpoint(out IDebugPendingBreakpoint2 ppPendingBreakpoint)
    {
        ppPendingBreakpoint = this;
        return VSConstants.S_OK;
    }

    #endregion

    #region IDebugErrorBreakpointResolution2 members

    public int GetBreakpointType(enum_BP_TYPE[] pBPType)
    {
        // Always reported as a code breakpoint.
        pBPType[0] = enum_BP_TYPE.BPT_CODE;
        return VSConstants.S_OK;
    }

    public int GetResolutionInfo(enum_BPERESI_FIELDS dwFields, BP_ERROR_RESOLUTION_INFO[] pErrorResolutionInfo)
    {
        enum_BPERESI_FIELDS supportedFields = 0;
        if ((dwFields & enum_BPERESI_FIELDS.BPERESI_TYPE) != 0)
        {
            // Reported as a general error, unlike PendingBreakpoint2, whose unresolved case
            // reports a warning.
            pErrorResolutionInfo[0].dwType = enum_BP_ERROR_TYPE.BPET_GENERAL_ERROR;			
            supportedFields |= enum_BPERESI_FIELDS.BPERESI_TYPE;
        }

        if ((dwFields & enum_BPERESI_FIELDS.BPERESI_MESSAGE) != 0)
        {
            pErrorResolutionInfo[0].bstrMessage = message;
            supportedFields |= enum_BPERESI_FIELDS.BPERESI_MESSAGE;
        }

        // Requested fields other than type and message, such as the program, are not filled and
        // are left out of dwFields.
        pErrorResolutionInfo[0].dwFields = supportedFields;
        return VSConstants.S_OK;
    }

    #endregion
}
