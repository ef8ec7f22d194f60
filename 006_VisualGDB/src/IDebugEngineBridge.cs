/*
 * Connects an engine object to native callers: initialization, display names, registration and
 * sessions identified by IntPtr handles. Its MarshalAs attributes apply only when calls go through
 * interop marshaling.
 */
using System;
using System.Runtime.InteropServices;

internal interface IDebugEngineBridge
{
    /// <summary>
    /// LPStruct passes each Guid as a pointer to a GUID rather than by value.
    /// </summary>
    int Initialize([MarshalAs(UnmanagedType.IUnknown)] object engine, EngineCallback callback, EngineHost host, string name, [MarshalAs(UnmanagedType.LPStruct)] Guid engineId, [MarshalAs(UnmanagedType.LPStruct)] Guid portId);
    string GetDisplayName([MarshalAs(UnmanagedType.IUnknown)] object engine, IntPtr handle);
    int Register(object engine, Guid first, Guid second, Guid third, string name, RegistrationCallback callback);
    IntPtr OpenSession(string path, ToggleMode mode);
    int Unregister(IntPtr handle);
    bool IsAttached(IntPtr handle, string name);
    bool Attach(IntPtr handle, string name, MatchGroup[] groups, int count);
}
