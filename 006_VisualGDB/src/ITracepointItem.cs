/// <summary>
/// An item of the tracepoint views (a live tracepoint, a size summary view) that a popup
/// configurator can be opened for; its callers use no members of it beyond the derived ones.
/// </summary>
public interface ITracepointItem {
}
