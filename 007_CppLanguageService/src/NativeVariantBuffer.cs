/*
 * Allocates and initializes an OLE VARIANT in COM task memory, then clears and frees it once, on
 * Dispose or finalization.
 */
using System;
using System.Threading;
using System.Runtime.InteropServices;

class NativeVariantBuffer : IDisposable
{
    public IntPtr Handle;
    [DllImport("oleaut32")]
    static extern int VariantInit(IntPtr variant);
    [DllImport("oleaut32")]
    static extern int VariantClear(IntPtr variant);
    public NativeVariantBuffer()
    {
        // This sizes a VARIANT: 16 bytes when IntPtr.Size is 4, 24 when it is 8.
        Handle = Marshal.AllocCoTaskMem(8 + 2 * IntPtr.Size);
        VariantInit(Handle);
    }
    public void Dispose()
    {
        // Swapping in zero means only the first caller clears and frees the buffer.
        IntPtr handle = Interlocked.Exchange(ref this.Handle, IntPtr.Zero);
        if (handle != IntPtr.Zero)
        {
            VariantClear(handle);
            Marshal.FreeCoTaskMem(handle);
            GC.SuppressFinalize(this);
        }
    }
    ~NativeVariantBuffer()
    {
        Dispose();
    }
}
