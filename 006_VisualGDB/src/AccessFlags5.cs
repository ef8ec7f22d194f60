/*
 * Bit flags for read, write and execute access that combine with OR; All is 1|2|4, which equals 7.
 */
using System;

[Flags]
internal enum AccessFlags5 : int
{
    None = 0,
    Read = 1,
    Write = 2,
    Execute = 4,
    All = 7,
}
