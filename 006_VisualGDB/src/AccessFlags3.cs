/*
 * Flags enum with a single Allow bit; None means no bits are set.
 */
using System;

[Flags]
public enum AccessFlags3 : int {
    None = 0,
    Allow = 1,
}
