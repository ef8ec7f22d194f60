/*
 * Event data for a watch item. Data starts as the item cast to the timed-data interface, or null
 * when the cast fails, and can be reassigned.
 */
using System;
using VisualGDB.Backend.AdvancedAnalysis;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Watch
{
public class LocateTimedDataEventArgs : EventArgs
{
    public readonly IAdvancedWatchItem Item;
    public IAdvancedWatchItemWithTimedData Data;
    public LocateTimedDataEventArgs(IAdvancedWatchItem item)
    {
        Item = item;
        Data = Item as IAdvancedWatchItemWithTimedData;
    }
}
}
