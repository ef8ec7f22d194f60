/*
 * Declares a bit-flag enum whose only member, None, is zero.
 */
using System;

[Flags]
public enum ProjectOptionFlags
{
    None = 0,
}
