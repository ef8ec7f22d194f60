/// <summary>
/// Members are single bits, so Hidden and ReadOnly together make 6.
/// </summary>
[System.Flags]
public enum ItemFlags : int {
    None = 0,
    Enabled = 1,
    Hidden = 2,
    ReadOnly = 4,
}
