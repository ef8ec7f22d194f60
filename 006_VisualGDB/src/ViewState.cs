/// <summary>
/// View states stored as an int. Closed is zero and therefore the default, followed by Open and
/// Locked.
/// </summary>
public enum ViewState : int
{
    Closed = 0,
    Open = 1,
    Locked = 2,
}
