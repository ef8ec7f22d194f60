/// <summary>
/// Process flags; Unlimited is -1, which has all bits set, and no member is zero, so a default
/// value matches none.
/// </summary>
public enum ProcessFlags : int {
    Default = 1,
    Wait = 2,
    Redirect = 4,
    Unlimited = -1,
}
