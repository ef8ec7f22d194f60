using System;

/// <summary>
/// ReadWrite is 6, which is Write (2) plus the 4 bit and does not include Read (1).
/// </summary>
[Flags]
public enum Capabilities : int {
    None = 0,
    Read = 1,
    Write = 2,
    ReadWrite = 6,
}
