/*
 * IUnknown-based COM interface whose ReadMemory fills a caller-supplied token array marshaled as a
 * C array.
 */
using System.Runtime.InteropServices;

[Guid("E393CBB6-1508-4B0E-B17C-D1A0C18F4E28")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IComMemoryReader {
    int Size { get; }
    void ReadMemory([Out] [MarshalAs(UnmanagedType.LPArray)] SourceToken[] tokens, int count);
}
