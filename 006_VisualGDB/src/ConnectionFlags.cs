/// <summary>
/// Bit flags for a connection; Secure is the only set bit.
/// </summary>
[System.Flags]
public enum ConnectionFlags : int {
    None = 0,
    Secure = 1,
}
