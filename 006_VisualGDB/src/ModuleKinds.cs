/*
 * Four module kind bits; All is 15, the OR of all four.
 */
using System;

[Flags]
internal enum ModuleKinds : int {
    None = 0,
    Library = 1,
    Executable = 2,
    Driver = 4,
    Kernel = 8,
    All = 15,
}
