/// <summary>
/// Bit flags, so Cached and Lazy combined make 3.
/// </summary>
[System.Flags]
public enum LoadOptions : int {
    None = 0,
    Cached = 1,
    Lazy = 2,
}
