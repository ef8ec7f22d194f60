/// <summary>
/// Bit flags, so Read and Write combined make 3.
/// </summary>
[System.Flags]
public enum AccessFlags2 : int {
    None = 0,
    Read = 1,
    Write = 2,
}
