using System.Runtime.InteropServices;

/// <summary>
/// The engine's list of cached memory blobs of a unit: each item gives where the blob's bytes lie
/// in the engine's memory and how many there are. IUnknown-only, so the members keep their
/// vtable order.
/// </summary>
// The engine's own interface id is not known here: a fresh id.
[Guid("CB2FEDE5-2CD9-4488-9621-6FB6756AAD54")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IComBlobEnumerator
{
    int GetCount();
    [return: MarshalAs(UnmanagedType.Struct)]
    BlobDescriptor GetItem(int index);
}
