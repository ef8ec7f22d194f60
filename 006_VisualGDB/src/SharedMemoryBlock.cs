using System;
using System.IO.MemoryMappedFiles;

/// <summary>
/// A named block of memory shared with another process. The creating side makes the mapping;
/// the other side opens it by name. The view stays mapped until Dispose.
/// </summary>
public class SharedMemoryBlock : IDisposable
{
    readonly MemoryMappedFile m_File;
    readonly MemoryMappedViewAccessor m_View;

    /// <summary>
    /// Start of the mapped view in this process.
    /// </summary>
    public readonly IntPtr BaseAddress;

    public readonly int Size;

    public unsafe SharedMemoryBlock(string name, int size, bool create)
    {
        m_File = create ? MemoryMappedFile.CreateOrOpen(name, size) : MemoryMappedFile.OpenExisting(name);
        m_View = m_File.CreateViewAccessor(0, size);
        byte* pointer = null;
        m_View.SafeMemoryMappedViewHandle.AcquirePointer(ref pointer);
        BaseAddress = (IntPtr)(pointer + m_View.PointerOffset);
        Size = size;
    }

    /// <summary>
    /// Address of the byte at offset from the start of the block.
    /// </summary>
    public IntPtr PointerAt(int offset)
    {
        return BaseAddress + offset;
    }

    public void Dispose()
    {
        m_View.SafeMemoryMappedViewHandle.ReleasePointer();
        m_View.Dispose();
        m_File.Dispose();
    }
}
