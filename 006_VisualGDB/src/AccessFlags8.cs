/*
 * Combinable read and write access bits; None means no access.
 */
using System;

[Flags]
public enum AccessFlags8
{
    None = 0,
    Read = 1,
    Write = 2,
}
