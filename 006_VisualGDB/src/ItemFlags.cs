/// <summary>
/// Members are single bits, so Hidden and ReadOnly together make 6. Special is Compressed,
/// Encrypted and Temporary together; a test against Special matches any of those three bits.
/// </summary>
[System.Flags]
public enum ItemFlags : int {
    None = 0,
    Enabled = 1,
    Hidden = 2,
    ReadOnly = 4,
    System = 8,
    Archive = 16,
    Directory = 32,
    Compressed = 64,
    Encrypted = 128,
    Temporary = 256,
    Special = Compressed | Encrypted | Temporary,
}
