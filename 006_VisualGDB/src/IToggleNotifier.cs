/// <summary>
/// A settable IsActive flag with events for state and mode changes.
/// </summary>
public interface IToggleNotifier
{
    bool IsActive
    {
        get;
        set;
    }
    event DataReceivedHandler StateChanged;
    event EventCallback ModeChanged;
}
