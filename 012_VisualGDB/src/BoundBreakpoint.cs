/*
 * Represents one concrete binding of a pending breakpoint at an address, and answers the
 * debugger's queries about that bound breakpoint and its resolution. The constructor registers
 * this object as the binding's owner, which is how PendingBreakpoint2.AppendBindingEvents later
 * recognises bindings it already knows. Enable and Delete act on this binding alone. Type, state,
 * hit count, condition and pass count calls go to the owning PendingBreakpoint2, so they apply to
 * every binding of that breakpoint.
 */
using System.Runtime.InteropServices;
using VisualGDB;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;

internal class BoundBreakpoint : 
    ComHelperBase, 
    IDebugBoundBreakpoint2, 
    IDebugBreakpointResolution2
{
    private const int E_BP_DELETED = unchecked((int)0x80040060);

    /// <summary>
    /// Mark-and-sweep flag set and cleared by PendingBreakpoint2.AppendBindingEvents; a binding
    /// still marked after the rescan is dropped and reported unbound.
    /// </summary>
    internal bool isStale;

	private readonly PendingBreakpoint2 pendingBreakpoint;	
    private readonly BreakpointBinding breakpointInfo;    
    private readonly DebugSession session;
    private DebugCodeContext bindAddress;

    public ulong Address
    {
        get
        {
            var info = breakpointInfo;
            // Returns 0 when no binding is held.
            if (info == null)
                return 0;

            return info.GetAddress();
        }
    }

    public BoundBreakpoint(PendingBreakpoint2 pendingBreakpoint, BreakpointBinding breakpointInfo, DebugSession session)
	{
        this.pendingBreakpoint = pendingBreakpoint;
        this.breakpointInfo = breakpointInfo;        
        this.session = session;

        // Builds the code context for the bind address once and resolves its source location up
        // front; GetResolutionInfo reuses it while the address is unchanged.
        bindAddress = new DebugCodeContext(session, breakpointInfo.GetAddress(), null, null, default(BreakpointLocationInfo));
        bindAddress.ResolveLocation();

        breakpointInfo.SetOwner(this);
	}

	#region IDebugBoundBreakpoint2 members

    public int GetBreakpointType(enum_BP_TYPE[] pBPType)
    {
        return pendingBreakpoint.GetBreakpointType(pBPType);
    }
    
    public int GetResolutionInfo(enum_BPRESI_FIELDS dwFields, BP_RESOLUTION_INFO[] pBPResolutionInfo)
	{
		BreakpointLocation location = pendingBreakpoint.Target;
        // Target becomes null once the pending breakpoint is deleted, so from then on every
        // binding of it reports deleted here.
        if (location == null)
            return E_BP_DELETED;

		enum_BPRESI_FIELDS requestedFields  = dwFields;
		enum_BPRESI_FIELDS dwValidFields    = 0;

		if ((requestedFields & enum_BPRESI_FIELDS.BPRESI_BPRESLOCATION) != 0)
		{
			if (location.IsData())
			{
                pBPResolutionInfo[0].bpResLocation.bpType = (uint)enum_BP_TYPE.BPT_DATA;

                // With no data formatter, or a null result from it, the location text falls back
                // to "???".
                string formattedMessage = session.GetDataFormatter()?.FormatAddress(breakpointInfo.GetAddress(), 0);
                    
                pBPResolutionInfo[0].bpResLocation.unionmember1 = Marshal.StringToBSTR(formattedMessage ?? "???");
			}
			else
			{
				pBPResolutionInfo[0].bpResLocation.bpType = (uint)enum_BP_TYPE.BPT_CODE;

				DebugCodeContext existing = bindAddress;
				IDebugCodeContext2 context;
				// The binding's address can change after construction, so the cached context is
				// reused only while it still matches; otherwise a fresh, unresolved context is
				// made for the current address.
				if (existing != null && existing.Address == breakpointInfo.GetAddress())
					context = existing;
				else
					context = new DebugCodeContext(session, breakpointInfo.GetAddress(), null, null, default(BreakpointLocationInfo));

				// GetComInterfaceForObject returns a counted interface pointer, which the caller
				// of this method takes over.
				pBPResolutionInfo[0].bpResLocation.unionmember1 = Marshal.GetComInterfaceForObject(context, typeof(IDebugCodeContext2));
			}

			// Only the location field is ever reported; other requested fields are left out of
			// dwFields.
			dwValidFields |= enum_BPRESI_FIELDS.BPRESI_BPRESLOCATION;
		}        
		
		pBPResolutionInfo[0].dwFields = dwValidFields;

		return VSConstants.S_OK;
	}

    public int Delete()
    {
        try
        {
            if (breakpointInfo != null)
                breakpointInfo.Remove();

			return VSConstants.S_OK;
        }
        catch
        {
            return VSConstants.E_FAIL;
        }
    }

    public int Enable(int fEnable)
    {
        if (breakpointInfo == null)
            return E_BP_DELETED;

        try
        {
            breakpointInfo.SetEnabled(fEnable != 0);
            return VSConstants.S_OK;
        }
        catch (BreakpointException)
        {
            return E_BP_DELETED;
        }
        catch
        {
            return VSConstants.E_FAIL;
        }
    }

    public int GetBreakpointResolution(out IDebugBreakpointResolution2 ppBPResolution)
    {
        ppBPResolution = this;
        return VSConstants.S_OK;
    }

    public int GetHitCount(out uint pdwHitCount)
    {
        return pendingBreakpoint.GetHitCount(out pdwHitCount);
    }

    public int GetPendingBreakpoint(out IDebugPendingBreakpoint2 ppPendingBP)
    {
        ppPendingBP = pendingBreakpoint;
        return VSConstants.S_OK;
    }

    public int GetState(enum_BP_STATE[] pState)
    {
        return pendingBreakpoint.GetBoundState(pState);
    }

    public int SetCondition(BP_CONDITION bpCondition)
    {
        return pendingBreakpoint.SetCondition(bpCondition);
    }

    public int SetHitCount(uint dwHitCount)
    {
        return pendingBreakpoint.SetHitCount(dwHitCount);
    }

    public int SetPassCount(BP_PASSCOUNT bpPassCount)
    {
        return pendingBreakpoint.SetPassCount(bpPassCount);
    }

    #endregion
}
