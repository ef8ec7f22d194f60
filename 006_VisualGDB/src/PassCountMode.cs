/// <summary>
/// When a breakpoint with a pass count stops: always (None), once the hit count reaches the
/// count, when it equals the count, or on every multiple of the count.
/// </summary>
public enum PassCountMode
{
    None,
    AtLeast,
    Equal,
    Multiple,
    EqualOrGreater = AtLeast,
    Modulo = Multiple,
}
