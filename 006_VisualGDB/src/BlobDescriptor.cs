using System;
using System.Runtime.InteropServices;

/// <summary>
/// One cached memory blob as the engine reports it: the address of its bytes in the engine's
/// memory and their count. A zero address or a size of zero means the blob has no data.
/// </summary>
[Serializable, StructLayout(LayoutKind.Sequential)]
public struct BlobDescriptor
{
    public UInt64 Address;
    public Int32 Size;
}
