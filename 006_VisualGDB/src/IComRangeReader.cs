using System.Runtime.InteropServices;

/// <summary>
/// A COM reader of the line ranges the native engine reports for a file of a translation unit;
/// count sets how many ranges are filled.
/// </summary>
[Guid("6A0B1B47-3C0F-4D55-9E2B-7F1C2D8E4A61")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IComRangeReader {
    int Size { get; }
    void ReadRanges([Out] [MarshalAs(UnmanagedType.LPArray)] IntRange[] ranges, int count);
}
