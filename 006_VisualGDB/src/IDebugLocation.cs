/*
 * Source location that can be enabled, removed, checked for resolution and tagged with an object.
 */
using VisualGDBExtensibility;

public interface IDebugLocation
{
    bool IsEnabled { get; set; }
    void Remove();
    bool IsResolved { get; }
    object Tag3 { get; set; }
    RawSourceLocation Location { get; }
}
