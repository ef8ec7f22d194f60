/*
 * IUnknown-based COM interface that reads into a caller's byte array of the given size and returns
 * an int.
 */
using System.Runtime.InteropServices;

[Guid("D8B75D51-84FA-44D0-8FF0-7A182826E135")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface INativeBufferReader {
    int BufferCount { get; }
    int ReadBuffer([Out] [MarshalAs(UnmanagedType.LPArray)] byte[] buffer, int size);
}
