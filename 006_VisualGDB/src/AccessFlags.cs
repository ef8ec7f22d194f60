/// <summary>
/// Bit flags for access rights that combine with bitwise OR; All sets every low sixteen bits,
/// including 64, which no member names.
/// </summary>
[System.Flags]
public enum AccessFlags : int {
    None = 0,
    Read = 1,
    Write = 2,
    Execute = 4,
    Create = 8,
    List = 16,
    Delete = 32,
    Modify = 128,
    Append = 256,
    Sync = 512,
    Lock = 1024,
    Share = 2048,
    Pin = 4096,
    Route = 8192,
    Audit = 16384,
    Grant = 32768,
    All = 65535,
}
