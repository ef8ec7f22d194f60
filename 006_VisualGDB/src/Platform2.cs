/*
 * Flags with a single Enabled bit; None means no bits are set.
 */
using System;

[Flags]
public enum Platform2 : int {
    None = 0,
    Enabled = 1,
}
