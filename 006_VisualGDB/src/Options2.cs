/*
 * Combinable option bits; Flag3 equals Flag1 | Flag2, so HasFlag(Flag3) needs both bits set.
 */
using System;

[Flags]
public enum Options2
{
    None = 0,
    Flag1 = 1,
    Flag2 = 2,
    Flag3 = 3,
    Flag4 = 4,
}
