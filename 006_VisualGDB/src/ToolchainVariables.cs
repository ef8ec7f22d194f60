using System;

/// <summary>
/// Which parts of a toolchain's extra settings ToolchainFlags2.BuildFlags puts on the command line.
/// </summary>
[Flags]
public enum ToolchainVariables
{
    includeSysroot = 1,
    includeAddCxxFlags = 2,
    All = includeSysroot | includeAddCxxFlags,
}
