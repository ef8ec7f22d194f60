/*
 * Flags to include headers, sources, or both (value 3).
 */
using System;

[Flags]
internal enum ExportOptions : int {
    None = 0,
    IncludeHeaders = 1,
    IncludeSources = 2,
}
