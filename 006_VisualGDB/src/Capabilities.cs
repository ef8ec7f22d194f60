using System;

/// <summary>
/// ReadWrite is 3, which is Read (1) plus Write (2).
/// </summary>
[Flags]
public enum Capabilities : int {
    None = 0,
    Read = 1,
    Write = 2,
    ReadWrite = Read | Write,
}
