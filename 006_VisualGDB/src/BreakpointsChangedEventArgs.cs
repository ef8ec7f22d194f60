using System;

/// <summary>
/// The session's breakpoints changed. A handler that takes over the release of the command scope
/// sets Handled and calls Release when done; otherwise the raiser releases it after the event.
/// </summary>
public class BreakpointsChangedEventArgs : EventArgs
{
    public class Entry
    {
        public readonly int Number;
        public readonly IDebugLocation Breakpoint;

        public Entry(int number, IDebugLocation breakpoint)
        {
            Number = number;
            Breakpoint = breakpoint;
        }
    }

    public readonly Entry[] Entries;
    public readonly Action Release;
    public bool Handled;

    public BreakpointsChangedEventArgs(Entry[] entries, Action release)
    {
        Entries = entries;
        Release = release;
    }
}
