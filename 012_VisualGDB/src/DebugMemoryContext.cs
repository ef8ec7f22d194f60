/*
 * Represents a debugger memory address that can be moved by Add and Subtract, compared with other
 * contexts, and described through the Visual Studio memory-context interface. Each derived context
 * keeps the origin address of the context it was made from, so a chain of moves still reports the
 * first address as Origin. Address text comes from the session's symbol provider. DebugCodeContext
 * inherits all of this, and Add and Subtract keep the subtype when called on a code context.
 */
using Microsoft.VisualStudio.Debugger.Interop;
using VisualGDB;

internal class DebugMemoryContext : ComHelperBase, IDebugMemoryContext2
{
    protected DebugSession session;

    protected ulong currentAddress;

    /// <summary>
    /// Fixed when the context is created: it is this context's own address, or the origin copied
    /// from the context it was derived from.
    /// </summary>
    protected ulong originAddress;

    public DebugExpression ExecutionState;

    public bool IsSelected;

    public ulong Origin
    {
        get
        {
            return originAddress;
        }
    }

    public DebugMemoryContext(DebugSession session, ulong address, DebugMemoryContext context)
    {
        this.session = session;
        currentAddress = address;
        // With no source context, the address becomes its own origin. For example, a context at
        // 0x1000 with Add(4) gives 0x1004 whose Origin is still 0x1000, and a further Add(4) gives
        // 0x1008 with Origin 0x1000.
        if (context == null)
        {
            originAddress = address;
            return;
        }
        originAddress = context.originAddress;
    }

    public ulong Address
    {
        get
        {
            return currentAddress;
        }
    }

    public int Add(ulong dwCount, out IDebugMemoryContext2 ppMemCxt)
    {
        // The result keeps the runtime kind of this context. A derived code context gets no stack
        // frame, so its source location comes from symbols only.
        if (this is DebugCodeContext)
        {
            ppMemCxt = new DebugCodeContext(session, currentAddress + dwCount, null, this);
        }
        else
        {
            ppMemCxt = new DebugMemoryContext(session, currentAddress + dwCount, this);
        }
        return 0;
    }

    public int Compare(enum_CONTEXT_COMPARE contextCompare, IDebugMemoryContext2[] compareToItems, uint compareToLength, out uint foundIndex)
    {
        enum_CONTEXT_COMPARE comparison = contextCompare;
        ComGuard.Check(null);
        // Returns the index of the first item that matches. Items that are not DebugCodeContext
        // are skipped, including plain memory contexts.
        for (uint index = 0u; index < compareToLength; index++)
        {
            DebugCodeContext other = compareToItems[index] as DebugCodeContext;
            if (other != null)
            {
                bool matches;
                switch (comparison)
                {
                    case enum_CONTEXT_COMPARE.CONTEXT_EQUAL:
                        matches = other.currentAddress == currentAddress;
                        break;
                    // Each ordering test compares the other item's address against this one's.
                    // CONTEXT_LESS_THAN therefore matches an item whose address is below this
                    // context's.
                    case enum_CONTEXT_COMPARE.CONTEXT_LESS_THAN:
                        matches = other.currentAddress < currentAddress;
                        break;
                    case enum_CONTEXT_COMPARE.CONTEXT_GREATER_THAN:
                        matches = other.currentAddress > currentAddress;
                        break;
                    case enum_CONTEXT_COMPARE.CONTEXT_LESS_THAN_OR_EQUAL:
                        matches = other.currentAddress <= currentAddress;
                        break;
                    case enum_CONTEXT_COMPARE.CONTEXT_GREATER_THAN_OR_EQUAL:
                        matches = other.currentAddress >= currentAddress;
                        break;
                    // Two addresses are in the same function when this address has a valid
                    // containing function and both addresses resolve to the same function name.
                    case enum_CONTEXT_COMPARE.CONTEXT_SAME_FUNCTION:
                        SymbolInfo thisFunction = session.GetSymbols().GetContainingFunctionAtAddress(currentAddress);
                        SymbolInfo otherFunction = session.GetSymbols().GetContainingFunctionAtAddress(other.currentAddress);
                        matches = thisFunction.IsValid() && thisFunction.Name == otherFunction.Name;
                        break;
                    default:
                        // An unsupported comparison kind aborts at once with a failure HRESULT,
                        // even if earlier items were skipped.
                        foundIndex = 0u;
                        return -2147467263;
                }
                if (matches)
                {
                    foundIndex = index;
                    return 0;
                }
            }
        }
        // When no item matches, the result is 1 (S_FALSE) with index 0.
        foundIndex = 0u;
        return 1;
    }

    public int GetName(out string pbstrName)
    {
        // Width 0 is passed here, unlike the width 8 used in DebugCodeContext.GetInfo.
        pbstrName = session.GetSymbols().GetAddressString(currentAddress, 0);
        return 0;
    }

    public int Subtract(ulong dwCount, out IDebugMemoryContext2 ppMemCxt)
    {
        if (this is DebugCodeContext)
        {
            ppMemCxt = new DebugCodeContext(session, currentAddress - dwCount, null, this);
        }
        else
        {
            ppMemCxt = new DebugMemoryContext(session, currentAddress - dwCount, this);
        }
        return 0;
    }

    /// <summary>
    /// Flags are ORed into the caller's existing dwFields rather than replacing them.
    /// </summary>
    public virtual int GetInfo(enum_CONTEXT_INFO_FIELDS dwFields, CONTEXT_INFO[] pinfo)
    {
        if ((dwFields & enum_CONTEXT_INFO_FIELDS.CIF_ADDRESSABSOLUTE) != 0)
        {
            pinfo[0].dwFields |= enum_CONTEXT_INFO_FIELDS.CIF_ADDRESSABSOLUTE;
            pinfo[0].bstrAddressAbsolute = session.GetSymbols().GetAddressString(currentAddress, 0);
        }
        if ((dwFields & enum_CONTEXT_INFO_FIELDS.CIF_ADDRESS) != 0)
        {
            pinfo[0].dwFields |= enum_CONTEXT_INFO_FIELDS.CIF_ADDRESS;
            // The address and offset are filled only when the caller left them null, while the
            // absolute address is always overwritten.
            if (pinfo[0].bstrAddress == null)
            {
                pinfo[0].bstrAddress = session.GetSymbols().GetAddressString(currentAddress, 0);
            }
        }
        if ((dwFields & enum_CONTEXT_INFO_FIELDS.CIF_ADDRESSOFFSET) != 0)
        {
            pinfo[0].dwFields |= enum_CONTEXT_INFO_FIELDS.CIF_ADDRESSOFFSET;
            if (pinfo[0].bstrAddressOffset == null)
            {
                pinfo[0].bstrAddressOffset = session.GetSymbols().GetAddressString(currentAddress, 0);
            }
        }
        return 0;
    }
}
