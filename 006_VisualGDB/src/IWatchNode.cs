/*
 * Advanced watch item with child items and a settable expanded state.
 */
using VisualGDB.Backend.AdvancedAnalysis;

public interface IWatchNode : IAdvancedWatchItem
{
    IAdvancedWatchItem[] Children
    {
        get;
    }

    bool IsExpanded
    {
        get;
        set;
    }
}
