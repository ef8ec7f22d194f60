/// <summary>
/// A memory window of the host's debugger (IGdbSessionHost.GetItem). The window itself belongs
/// to the host, which derives from this class.
/// </summary>
public abstract class MemoryWindow
{
    /// <summary>
    /// True reads memory through the live engine, so it is shown while the target runs.
    /// </summary>
    public abstract bool UseLiveEngine { get; set; }

    /// <summary>
    /// Scrolls the window so that it shows the given address.
    /// </summary>
    public abstract void GoToAddress(ulong address);
}
