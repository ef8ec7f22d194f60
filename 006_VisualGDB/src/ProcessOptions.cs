/// <summary>
/// Option bits from 1 to 16 with None as zero; the enum is not marked [Flags], so ToString shows
/// combined values as plain numbers.
/// </summary>
public enum ProcessOptions : int {
    None = 0,
    Trace = 1,
    Debug = 2,
    Verbose = 4,
    Silent = 8,
    Custom = 16,
}
