/*
 * Declares two COM interfaces for .NET callers. IComObjectCollection is imported as a dual
 * interface, so it can be called through its vtable or through IDispatch by the DispIds. Its
 * enumerator is marshaled so that foreach works over the COM collection. IBufferSink is a
 * vtable-only IUnknown interface that writes into an array the caller supplies.
 */
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[ComImport]
[Guid("744129E0-CBE5-11CE-8350-444553540000")]
[TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
[ComVisible(true)]
public interface IComObjectCollection : IEnumerable
{
    [DispId(1610743808)]
    int Count
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610743808)]
        get;
    }

    [DispId(1610743809)]
    object Owner
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610743809)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        get;
    }

    [DispId(1610743810)]
    object Parent
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610743810)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        get;
    }

    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1610743811)]
    [return: MarshalAs(UnmanagedType.Interface)]
    ParsedItem Item([In] [Optional] [MarshalAs(UnmanagedType.Struct)] object index);

    /// <summary>
    /// DispId -4 is the standard COM new-enum slot; the custom marshaler turns the returned
    /// IEnumVARIANT into a .NET IEnumerator.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(-4)]
    [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
    new IEnumerator GetEnumerator();
}

[Guid("DAC7C183-A01B-44FF-A997-897BE6B48FEF")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IBufferSink
{
    int Capacity { get; }
    /// <summary>
    /// The array is marshaled as a C-style array marked [Out], so the callee fills the caller's
    /// buffer and the elements are copied back after the call.
    /// </summary>
    int Fill([Out] [MarshalAs(UnmanagedType.LPArray)] SourceFile[] items, int count);
}
