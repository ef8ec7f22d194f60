/*
 * Counts and indexes Diagnostic items through an IUnknown vtable, so member order must stay fixed.
 */
using System.Runtime.InteropServices;

[Guid("EC2EA1BA-4975-4826-9E6F-6949AC42BFE1")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IComEnumerator
{
    int GetCount();
    [return: MarshalAs(UnmanagedType.Struct)]
    Diagnostic GetItem(int index);
}
