/*
 * Bit flags for added, modified and deleted, each a separate power of two so that they combine.
 */
using System;

[Flags]
public enum ChangeFlags : int {
    None = 0,
    Added = 1,
    Modified = 2,
    Deleted = 4,
}
