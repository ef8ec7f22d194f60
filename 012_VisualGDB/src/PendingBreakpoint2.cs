/*
 * Turns a debugger breakpoint request into an engine breakpoint request, then tracks the
 * breakpoint's bindings for the debugger. ResolveLocation reads the request's location union
 * according to its location type, and its finally block frees the native strings and interface
 * references in the union through FreeBreakpointLocation. An instance wraps a BreakpointLocation.
 * Bind creates a BoundBreakpoint for each binding and sends a bound event, or sends an error event
 * when nothing is bound. AppendBindingEvents later compares the current bindings with the known
 * BoundBreakpoint objects and queues bound, unbound and error events. Delete clears the location,
 * after which the calls that act on it return E_BP_DELETED.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using System.Collections.Generic;
using VisualGDB;
using VisualGDBExtensibility;
using System.Runtime.InteropServices;
using System;

internal class PendingBreakpoint2 : 
    ComHelperBase, 
    IDebugPendingBreakpoint2,
    IDebugErrorBreakpoint2,
    IDebugErrorBreakpointResolution2
{
    /// <summary>
    /// Wraps an array of bound breakpoints for the debugger; the explicit interface members forward
    /// to the base enumerator members of the same name.
    /// </summary>
    private class BoundBreakpointEnum : ComArrayEnumerator<IDebugBoundBreakpoint2, IDebugBoundBreakpoint2, IEnumDebugBoundBreakpoints2>, IEnumDebugBoundBreakpoints2
    {
        int IEnumDebugBoundBreakpoints2.Next(uint celt, IDebugBoundBreakpoint2[] rgelt, ref uint pceltFetched)
        {
            return Next(celt, rgelt, ref pceltFetched);
        }

        int IEnumDebugBoundBreakpoints2.Skip(uint celt)
        {
            return Skip(celt);
        }

        int IEnumDebugBoundBreakpoints2.Reset()
        {
            return Reset();
        }

        int IEnumDebugBoundBreakpoints2.Clone(out IEnumDebugBoundBreakpoints2 ppEnum)
        {
            return Clone(out ppEnum);
        }

        int IEnumDebugBoundBreakpoints2.GetCount(out uint pcelt)
        {
            return GetCount(out pcelt);
        }
    }

    /// <summary>
    /// Same forwarding for error breakpoints; the enumerator holds just one, this pending
    /// breakpoint.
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

    private const int E_BP_DELETED = unchecked((int)0x80040060);

    private BreakpointLocation breakpointLocation;
    private GDBDebugEngine engine;
    private DebugSession session;
    /// <summary>
    /// Keeps the virtualized flag between calls; GetState refreshes only the state field before
    /// copying the struct out.
    /// </summary>
    private PENDING_BP_STATE_INFO breakpointState;
    private IDebugBreakpointRequest2 breakpointRequest;
    private IDebugProgram2 program;
    /// <summary>The program the breakpoint belongs to (its bindings report it).</summary>
    internal IDebugProgram2 Program => program;

    /// <summary>
    /// Returns the engine request that matches the location type. Unsupported types, and a code
    /// context that is not a DebugMemoryContext, throw. The finally block frees the union's
    /// contents whether the method returns or throws.
    /// </summary>
    internal static BreakpointRequest ResolveLocation(BP_REQUEST_INFO requestInfo, DebugSession session)
    {
        try
        {
            switch ((enum_BP_LOCATION_TYPE)requestInfo.bpLocation.bpLocationType)
            {
                case enum_BP_LOCATION_TYPE.BPLT_CODE_FILE_LINE:
                    {
                        // For file-and-line requests, unionmember2 holds the document position
                        // interface.
                        IDebugDocumentPosition2 position = (IDebugDocumentPosition2)Marshal.GetObjectForIUnknown(requestInfo.bpLocation.unionmember2);
                        string unresolvedPath;
                        int hr = position.GetFileName(out unresolvedPath);
                        ErrorHandler.ThrowOnFailure(hr);

                        // The unresolved path is kept as well and passed along with the converted
                        // path.
                        RawSourceFilePath path = session.ConvertToRawSourcePath(unresolvedPath);

                        TEXT_POSITION[] pos1 = new TEXT_POSITION[1], pos2 = new TEXT_POSITION[1];
                        hr = position.GetRange(pos1, pos2);
                        ErrorHandler.ThrowOnFailure(hr);

                        return new BreakpointRequest.BySourceLocation(new RawSourceLocation(path, (int)pos1[0].dwLine + 1), unresolvedPath);                    
                    }

                    case enum_BP_LOCATION_TYPE.BPLT_CODE_FUNC_OFFSET:
                    {
                        IDebugFunctionPosition2 position = (IDebugFunctionPosition2)Marshal.GetObjectForIUnknown(requestInfo.bpLocation.unionmember2);

                        string funcName;
                        int hr = position.GetFunctionName(out funcName);
                        ErrorHandler.ThrowOnFailure(hr);

                        TEXT_POSITION[] funcOffset = new TEXT_POSITION[1];
                        hr = position.GetOffset(funcOffset);
                        ErrorHandler.ThrowOnFailure(hr);

                        // Unlike file-and-line requests, the offset line is passed as it is,
                        // without adding one.
                        return new BreakpointRequest.ByFunction(funcName, (int)funcOffset[0].dwLine);
                    }

                    case enum_BP_LOCATION_TYPE.BPLT_CODE_CONTEXT:
                    {
                        // The as-cast yields null for any other context object, and that case
                        // falls through to the unsupported-request exception.
                        DebugMemoryContext context = Marshal.GetObjectForIUnknown(requestInfo.bpLocation.unionmember1) as DebugMemoryContext;
                        if (context != null)
                            return new BreakpointRequest.ByAddress(context.Address, context.IsSelected);

                        break;
                    }

                    case enum_BP_LOCATION_TYPE.BPLT_CODE_ADDRESS:
                    {
                        // The name comes from unionmember3, or else from unionmember4; if both are
                        // zero, name stays null and the expression is just "*".
                        string name = null;
                        if (requestInfo.bpLocation.unionmember3 != IntPtr.Zero)
                            name = Marshal.PtrToStringUni(requestInfo.bpLocation.unionmember3);
                        else if (requestInfo.bpLocation.unionmember4 != IntPtr.Zero)
                            name = Marshal.PtrToStringUni(requestInfo.bpLocation.unionmember4);

                        return new BreakpointRequest.ByExpression("*" + name);
                    }

                    case enum_BP_LOCATION_TYPE.BPLT_CODE_STRING:
                    {
                        string name = Marshal.PtrToStringUni(requestInfo.bpLocation.unionmember2);
                        return new BreakpointRequest.ByExpression(name);
                    }

                    case enum_BP_LOCATION_TYPE.BPLT_DATA_STRING:
                    {
                        string name = Marshal.PtrToStringUni(requestInfo.bpLocation.unionmember3);
                        return new BreakpointRequest.ByVariable(name);
                    }
            }

            // Reached by any location type not handled above, and by the code-context case with a
            // foreign context.
            throw new Exception("Unsupported breakpoint request type/parameters");
        }
        finally
        {
            FreeBreakpointLocation(requestInfo.bpLocation);
        }
    }

    /// <summary>
    /// Releases what the location union holds, chosen by location type: BSTR members are freed,
    /// interface members are released, zero members are skipped, and types not listed are left
    /// untouched.
    /// </summary>
    private static void FreeBreakpointLocation(BP_LOCATION location)
    {
        switch ((enum_BP_LOCATION_TYPE)location.bpLocationType)
        {
            case enum_BP_LOCATION_TYPE.BPLT_CODE_FILE_LINE:
            case enum_BP_LOCATION_TYPE.BPLT_FUNC_OFFSET:
            case enum_BP_LOCATION_TYPE.BPLT_CODE_STRING:
            case enum_BP_LOCATION_TYPE.BPLT_CODE_ADDRESS:
                if (location.unionmember1 != IntPtr.Zero)
                    Marshal.FreeBSTR(location.unionmember1);
                break;
            case enum_BP_LOCATION_TYPE.BPLT_CODE_CONTEXT:
            case enum_BP_LOCATION_TYPE.BPLT_DATA_STRING:
            case enum_BP_LOCATION_TYPE.BPLT_RESOLUTION:
                if (location.unionmember1 != IntPtr.Zero)
                    Marshal.Release(location.unionmember1);
                break;
        }

        // Second pass, for unionmember2: it holds an interface for file-line and function-offset
        // requests and a BSTR for the string and address types.
        switch ((enum_BP_LOCATION_TYPE)location.bpLocationType)
        {
            case enum_BP_LOCATION_TYPE.BPLT_CODE_FILE_LINE:
            case enum_BP_LOCATION_TYPE.BPLT_FUNC_OFFSET:
                if (location.unionmember2 != IntPtr.Zero)
                    Marshal.Release(location.unionmember2);
                break;
            case enum_BP_LOCATION_TYPE.BPLT_CODE_STRING:
            case enum_BP_LOCATION_TYPE.BPLT_DATA_STRING:
            case enum_BP_LOCATION_TYPE.BPLT_CODE_ADDRESS:
                if (location.unionmember2 != IntPtr.Zero)
                    Marshal.FreeBSTR(location.unionmember2);
                break;
        }

        // Only data-string and address requests have strings in unionmember3 and unionmember4.
        if ((enum_BP_LOCATION_TYPE)location.bpLocationType == enum_BP_LOCATION_TYPE.BPLT_DATA_STRING || 
            (enum_BP_LOCATION_TYPE)location.bpLocationType == enum_BP_LOCATION_TYPE.BPLT_CODE_ADDRESS)
        {
            if (location.unionmember3 != IntPtr.Zero)
                Marshal.FreeBSTR(location.unionmember3);
            if (location.unionmember4 != IntPtr.Zero)
                Marshal.FreeBSTR(location.unionmember4);
        }
    }

    /// <summary>
    /// Holds one entry for each binding currently reported to the debugger; AppendBindingEvents and
    /// FindBreakpoints lock on this list.
    /// </summary>
    List<BoundBreakpoint> boundBreakpoints = new List<BoundBreakpoint>();

    public PendingBreakpoint2(IDebugBreakpointRequest2 breakpointRequest, BreakpointLocation breakpointLocation,
        GDBDebugEngine debugEngine, DebugSession session, IDebugProgram2 programInfo)
    {        
        this.breakpointRequest = breakpointRequest;
        this.breakpointLocation = breakpointLocation;
        this.engine = debugEngine;
        this.program = programInfo;
        this.session = session;

        // Next(13) returns 0 to 12, so the check runs on roughly one construction in thirteen, and
        // on every construction while diagnostics are enabled.
        if (RandomHelper.Random.Next(13) == 7 || ServiceLocator.Instance.IsDiagnosticsEnabled())
            DiagnosticsCheck.Run(ProtocolHelper.CheckToken);

        breakpointLocation.SetOwner(this);
    }

    /// <summary>
    /// Builds an enumerator over any array it is given, independent of an instance's own list.
    /// </summary>
    public static IEnumDebugBoundBreakpoints2 CreateBoundEnum(IDebugBoundBreakpoint2[] breakpoints)
    {
        return new BoundBreakpointEnum() { items = breakpoints };
    }

    #region IDebugPendingBreakpoint2 members

    public int Bind()
    {
        // A deleted breakpoint cannot be bound again.
        if (breakpointLocation == null)
            return E_BP_DELETED;

        ComGuard.Verify(null);

        // An unbound location gets an error event naming this object, which then answers as its
        // own error breakpoint.
        if (!breakpointLocation.IsBound())
            engine.Send(new BreakpointErrorEvent(this), false);
        else
        {
            // Rebuilds the list from scratch; each new BoundBreakpoint registers itself as its
            // binding's owner, which AppendBindingEvents relies on to recognise it later.
            boundBreakpoints.Clear();
            foreach (BreakpointBinding binding in breakpointLocation.GetBindings())
                boundBreakpoints.Add(new BoundBreakpoint(this, binding, session));

            engine.Send(new BreakpointBoundEvent2(program, this), false);
        }
        
        return VSConstants.S_OK;
    }

    public int CanBind(out IEnumDebugErrorBreakpoints2 ppErrorEnum)
    {
        ppErrorEnum = null;
        return VSConstants.S_OK;
    }	

	public int Delete()
	{
        try
        {
            // Without a session nothing is removed, and the call still succeeds.
            if (session == null)
                return VSConstants.S_OK;

            // A second Delete finds the location already cleared and reports the breakpoint
            // deleted.
            if (breakpointLocation == null)
                return E_BP_DELETED;

            breakpointLocation.Remove();
            // Clearing the field makes the guarded calls return E_BP_DELETED and makes Target
            // return null.
            breakpointLocation = null;

            ComGuard.Verify(null);
            return VSConstants.S_OK;
        }
        catch (Exception)
        {
            return VSConstants.E_FAIL;
        }
    }

    public int Enable(int fEnable)
    {
        if (breakpointLocation == null)
            return E_BP_DELETED;

        breakpointLocation.Enable(fEnable != 0);
		return VSConstants.S_OK;
    }

    public int EnumBoundBreakpoints(out IEnumDebugBoundBreakpoints2 ppEnum)
    {
        BoundBreakpointEnum enumerator = new BoundBreakpointEnum();
        // The enumerator gets a snapshot array, so later changes to the list do not affect it.
        enumerator.items = boundBreakpoints.ToArray();
        ppEnum = enumerator;
        return VSConstants.S_OK;
    }

    public int EnumErrorBreakpoints(enum_BP_ERROR_TYPE bpErrorType, out IEnumDebugErrorBreakpoints2 ppEnum)
    {
        // The error type filter is ignored.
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
        if (breakpointLocation == null)
            return E_BP_DELETED;

        // Refreshes only the state and keeps any virtualized flag set earlier.
        if (breakpointLocation.IsEnabled())
            breakpointState.state = enum_PENDING_BP_STATE.PBPS_ENABLED;
        else
            breakpointState.state = enum_PENDING_BP_STATE.PBPS_DISABLED;

        pState[0] = breakpointState;
        return VSConstants.S_OK;
    }

    public int SetCondition(BP_CONDITION bpCondition)
    {
        if (breakpointLocation == null)
            return E_BP_DELETED;

        try
        {
            // Condition styles not listed here leave the condition unchanged but still return
            // S_OK; a failure inside the location becomes E_FAIL.
            switch (bpCondition.styleCondition)
            {
                case enum_BP_COND_STYLE.BP_COND_NONE:
                    // Passing null clears the condition; the boolean chooses stop-when-changed
                    // over stop-when-true.
                    breakpointLocation.SetCondition(null, false);
                    break;

                case enum_BP_COND_STYLE.BP_COND_WHEN_CHANGED:
                    breakpointLocation.SetCondition(bpCondition.bstrCondition, true);
                    break;

                case enum_BP_COND_STYLE.BP_COND_WHEN_TRUE:
                    breakpointLocation.SetCondition(bpCondition.bstrCondition, false);
                    break;
            }

            return VSConstants.S_OK;
        }
        catch
        {
            return VSConstants.E_FAIL;
        }
    }

    public int SetPassCount(BP_PASSCOUNT bpPassCount)
    {
        if (breakpointLocation == null)
            return E_BP_DELETED;

        PassCountMode style;
        switch (bpPassCount.stylePassCount)
        {
            case enum_BP_PASSCOUNT_STYLE.BP_PASSCOUNT_NONE:
                style = PassCountMode.None;
                break;
            case enum_BP_PASSCOUNT_STYLE.BP_PASSCOUNT_EQUAL_OR_GREATER:
                style = PassCountMode.EqualOrGreater;
                break;
            case enum_BP_PASSCOUNT_STYLE.BP_PASSCOUNT_EQUAL:
                style = PassCountMode.Equal;
                break;
            case enum_BP_PASSCOUNT_STYLE.BP_PASSCOUNT_MOD:
                style = PassCountMode.Modulo;
                break;
            default:
                // An unknown style throws NotSupportedException out of the method instead of
                // returning an error code.
                throw new NotSupportedException();
        }

        breakpointLocation.SetPassCount(style, (int)bpPassCount.dwPassCount);
        return VSConstants.S_OK;
    }

    public int Virtualize(int fVirtualize)
    {
        if (breakpointLocation == null)
            return E_BP_DELETED;

        // Only the flag is recorded here; GetState reports it.
        if (fVirtualize != 0)
            breakpointState.Flags |= enum_PENDING_BP_STATE_FLAGS.PBPSF_VIRTUALIZED;
        else
            breakpointState.Flags &= ~enum_PENDING_BP_STATE_FLAGS.PBPSF_VIRTUALIZED;

        return VSConstants.S_OK;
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

    public int GetHitCount(out uint hitCount)
    {
        // Set to zero first, so the out value is defined even when the breakpoint is deleted.
        hitCount = 0;
        if (breakpointLocation == null)
            return E_BP_DELETED;

        hitCount = (uint)breakpointLocation.GetHitCount();
        return VSConstants.S_OK;
    }

    /// <summary>
    /// Answers the state query of every BoundBreakpoint, so all bindings share the location's
    /// enabled state.
    /// </summary>
    public int GetBoundState(enum_BP_STATE[] pState)
    {
        if (breakpointLocation == null)
            return E_BP_DELETED;

        if (breakpointLocation.IsEnabled())
            pState[0] = enum_BP_STATE.BPS_ENABLED;
        else
            pState[0] = enum_BP_STATE.BPS_DISABLED;

        return VSConstants.S_OK;
    }

    public int SetHitCount(uint hitCount)
    {
        if (breakpointLocation == null)
            return E_BP_DELETED;

        // Reached through BoundBreakpoint.SetHitCount as well; the count is set on the whole
        // location.
        breakpointLocation.SetHitCount((int)hitCount);
        return VSConstants.S_OK;
    }

    #region IDebugErrorBreakpointResolution2 members

    public int GetBreakpointType(enum_BP_TYPE[] pBPType)
    {
        if (breakpointLocation == null)
            return E_BP_DELETED;

        if (breakpointLocation.IsData())
            pBPType[0] = enum_BP_TYPE.BPT_DATA;
        else
            pBPType[0] = enum_BP_TYPE.BPT_CODE;

        return VSConstants.S_OK;
    }

    /// <summary>
    /// Answers for the error event that Bind sends when nothing is bound. Requested fields beyond
    /// program, type and message are not filled and are left out of dwFields.
    /// </summary>
    public int GetResolutionInfo(enum_BPERESI_FIELDS dwFields, BP_ERROR_RESOLUTION_INFO[] pErrorResolutionInfo)
    {
        enum_BPERESI_FIELDS requestedFields = dwFields;
        enum_BPERESI_FIELDS supportedFields = 0;
        if ((requestedFields & enum_BPERESI_FIELDS.BPERESI_PROGRAM) != 0)
        {
            pErrorResolutionInfo[0].pProgram = program;
            supportedFields |= enum_BPERESI_FIELDS.BPERESI_PROGRAM;
        }
            

        if ((requestedFields & enum_BPERESI_FIELDS.BPERESI_TYPE) != 0)
        {
            // Reported as a warning with a fixed message, unlike the general error in
            // ErrorPendingBreakpoint.
            pErrorResolutionInfo[0].dwType = enum_BP_ERROR_TYPE.BPET_GENERAL_WARNING;
            supportedFields |= enum_BPERESI_FIELDS.BPERESI_TYPE;
        }
            

        if ((requestedFields & enum_BPERESI_FIELDS.BPERESI_MESSAGE) != 0)
        {
            pErrorResolutionInfo[0].bstrMessage = "Cannot resolve breakpoint location";
            supportedFields |= enum_BPERESI_FIELDS.BPERESI_MESSAGE;
        }			

        pErrorResolutionInfo[0].dwFields = supportedFields;
        return VSConstants.S_OK;
    }

    #endregion

    /// <summary>
    /// Queues the debugger events that bring the reported bindings in line with the location's
    /// current bindings, and holds the list lock while doing so.
    /// </summary>
    public void AppendBindingEvents(List<AsyncDebugEvent> events)
    {
        lock (boundBreakpoints)
        {
            // When nothing is bound, every known binding is reported unbound, the list is emptied
            // and an error event follows.
            if (!breakpointLocation.IsBound())
            {
                foreach (var breakpoint in boundBreakpoints)
                    events.Add(new BreakpointUnboundEvent(breakpoint));

                boundBreakpoints.Clear();
                events.Add(new BreakpointErrorEvent2(this));
                return;
            }

            // Every known binding is marked stale, and the mark is cleared on each one still
            // owning a current binding. For example, with A and B known, and current bindings
            // owned by B plus one with no owner, A is reported unbound, B is kept, and a new C is
            // created and sent in one bound event.
            foreach (var breakpoint in boundBreakpoints)
                breakpoint.isStale = true;

            List<BoundBreakpoint> newBreakpoints = new List<BoundBreakpoint>();
            foreach (BreakpointBinding binding in breakpointLocation.GetBindings())
            {
                // A binding whose owner is not a BoundBreakpoint is treated as new.
                BoundBreakpoint existing = binding.GetOwner() as BoundBreakpoint;
                if (existing == null)
                {
                    var newBinding = new BoundBreakpoint(this, binding, session);
                    newBreakpoints.Add(newBinding);
                    boundBreakpoints.Add(newBinding);
                }
                else
                    existing.isStale = false;
            }

            for (int i = 0; i < boundBreakpoints.Count; i++)
            {
                if (boundBreakpoints[i].isStale)
                {
                    events.Add(new BreakpointUnboundEvent(boundBreakpoints[i]));
                    // Decrementing i after RemoveAt keeps the next element from being skipped.
                    boundBreakpoints.RemoveAt(i--);
                }
            }

            if (newBreakpoints.Count != 0)
                events.Add(new BreakpointBoundEvent(this, newBreakpoints.ToArray()));

            // When every binding has gone, an error event follows the unbound events.
            if (boundBreakpoints.Count == 0)
                events.Add(new BreakpointErrorEvent2(this));
        }
    }

    /// <summary>
    /// Null after Delete; BoundBreakpoint.GetResolutionInfo checks for this.
    /// </summary>
    internal BreakpointLocation Target
    {
        get
        {
            return breakpointLocation;
        }
    }

    /// <summary>
    /// With a value, returns only the first bound breakpoint whose Address equals it. With no value
    /// or no match, returns a copy of the whole list, which may be empty.
    /// </summary>
    public BoundBreakpoint[] FindBreakpoints(ulong? threadGroup)
    {
        lock (boundBreakpoints)
        {
            if (threadGroup.HasValue)
            {
                foreach (BoundBreakpoint breakpoint in boundBreakpoints)
                {
                    if (breakpoint.Address == threadGroup.Value)
                        return new BoundBreakpoint[] { breakpoint };
                }
            }

            return boundBreakpoints.ToArray();
        }
    }
}
