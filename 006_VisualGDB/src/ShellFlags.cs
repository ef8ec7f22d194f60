/*
 * Attribute bits with values from 1 to 512 that skip 4, 16 and 256; the enum has no zero member.
 */
using System.Runtime.InteropServices;

[Guid("742A99A0-C77E-11D0-A32C-00A0C91EEDBA")]
[ComVisible(true)]
public enum ShellFlags : int {
    Hidden = 1,
    ReadOnly = 2,
    Compressed = 8,
    Archive = 32,
    Device = 64,
    Normal = 128,
    Temporary = 512,
}
