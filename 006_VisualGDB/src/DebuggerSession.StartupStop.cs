/*
 * Checks whether a debugger stop happened at the `current` breakpoint alone and, if so, queues it
 * as an entry-point stop for the stopping thread.
 */
using System.Collections.Generic;
using System.Linq;

public partial class DebuggerSession : GdbSessionBase
{
    private void Resolve(GdbSession gdb, StopEvent stopEvent)
    {
        MiResultParser.MiRecord record = stopEvent.Origin;
        bool matched;

        // With MI results, match by frame address; otherwise compare the event index with the
        // breakpoint number.
        if (record != null && record.Results != null)
        {
            ulong frameAddress = record.Results.GetULong("frame.addr");
            // The mask clears bit 0 and all bits above 31 on both sides, so 0x08000125 matches
            // 0x08000124; zero addresses are dropped.
            ulong[] locationAddresses = current?.Locations
                .Select(location => location.Address & 4294967294UL)
                .Where(address => address != 0)
                .ToArray();

            // A missing frame address or no current breakpoint means no match.
            if (frameAddress == 0 || locationAddresses == null)
                matched = false;
            else
                matched = locationAddresses.Contains(frameAddress & 4294967294UL);
        }
        else
        {
            matched = current != null
                && current.Locations != null
                && current.Locations.Length != 0
                && stopEvent.Index == current.Number;
        }

        if (!matched)
            return;

        foreach (BreakpointManager.BreakpointLocation2 location in current.Locations)
        {
            List<BreakpointManager.Breakpoint2> breakpoints = Options.GetBreakpointsAtAddress(location.Address);
            if (breakpoints == null || breakpoints.Count == 0)
                continue;

            // A location shared with another breakpoint leaves the stop unclassified.
            if (breakpoints.Count > 1 || (object)breakpoints[0] != (object)current)
                return;
        }

        StopRecord stopRecord = StopRecord.ForThread(stopEvent.Thread.Id, GDBController.KnownStopReason.EntryPoint);
        stopRecord.StopBreakpoint = current;
        stopEvent.StopReason = GDBController.KnownStopReason.EntryPoint;
        this.SetPendingStop(stopRecord);
    }
}
