/*
 * Installs this object as the thread's COM message filter and chains every callback to the filter
 * that was registered before it. While SessionDebugState reports active operations, incoming calls
 * on the EnvDTE Debugger interface are told to retry later. Other incoming calls go to the
 * previous filter, and the answer is then forced to "handled". COM message filters are per thread,
 * so Dispose, which puts the previous filter back, belongs on the thread that constructed the
 * object.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;

internal class ComMessageFilter : IDisposable, IMessageFilter
{
    /// <summary>
    /// Filter that was active before registration, or null; consulted by all three callbacks and
    /// restored by Dispose.
    /// </summary>
    private readonly IMessageFilter _previousFilter;
    private bool _disposed;

    private const int SERVERCALL_ISHANDLED = 0;
    private const int SERVERCALL_REJECTED = 1;
    private const int SERVERCALL_RETRYLATER = 2;
    private const int PENDINGMSG_CANCELCALL = 0;
    private const int PENDINGMSG_WAITNOPROCESS = 1;
    private const int PENDINGMSG_WAITDEFPROCESS = 2;

    [DllImport("ole32", EntryPoint = "CoRegisterMessageFilter")]
    private static extern int CoRegisterMessageFilter(IMessageFilter newFilter, out IMessageFilter oldFilter);

    private Dictionary<Guid, string> _interfaceNames = new Dictionary<Guid, string>();

    public ComMessageFilter()
    {
        // Fetches the current WinForms thread context's ComponentManager through non-public
        // reflection; the value is discarded, so only the getter's effect on this thread is
        // wanted.
        Type threadContextType = typeof(System.Windows.Forms.Application).Assembly.GetType("System.Windows.Forms.Application+ThreadContext");
        PropertyInfo componentManagerProperty = threadContextType.GetProperty("ComponentManager", BindingFlags.Instance | BindingFlags.NonPublic);
        MethodInfo fromCurrentMethod = threadContextType.GetMethod("FromCurrent", BindingFlags.Static | BindingFlags.NonPublic);
        object threadContext = fromCurrentMethod.Invoke(null, new object[0]);
        componentManagerProperty.GetValue(threadContext, new object[0]);

        int hr = CoRegisterMessageFilter(this, out _previousFilter);
        if (_previousFilter == null && hr >= 0)
        {
            IMessageFilter ignored;
            CoRegisterMessageFilter(null, out ignored);
        }

        // Maps the GUID of each public interface in the two automation assemblies to its full
        // name; a GUID met twice keeps the later name.
        foreach (Type type in SequenceHelper.Concat<Type>(new IEnumerable<Type>[] { typeof(EnvDTE.DTE).Assembly.GetTypes(), typeof(EnvDTE80.DTE2).Assembly.GetTypes() }))
        {
            if (type.IsInterface && type.IsPublic)
                _interfaceNames[type.GUID] = type.FullName;
        }
    }

    public void Dispose()
    {
        // The flag makes a second Dispose a no-op instead of registering the previous filter
        // again.
        if (!_disposed)
        {
            _disposed = true;
            IMessageFilter ignored;
            CoRegisterMessageFilter(_previousFilter, out ignored);
        }
    }

    public int HandleIncomingCall(int callType, IntPtr caller, int tickCount, IntPtr interfaceInfo)
    {
        if (SessionDebugState.ActiveOperationCount != 0)
        {
            // interfaceInfo points to an INTERFACEINFO: an object pointer followed by the IID, so
            // adding IntPtr.Size (4 or 8 bytes) skips the pointer and reads the interface id.
            Guid iid = (Guid)Marshal.PtrToStructure(new IntPtr(interfaceInfo.ToInt64() + IntPtr.Size), typeof(Guid));
            if (iid == typeof(EnvDTE.Debugger).GUID)
                return SERVERCALL_RETRYLATER;
        }

        // Whatever the previous filter answers, rejected or retry-later included, becomes
        // SERVERCALL_ISHANDLED, so any call that got past the Debugger check proceeds.
        int result = _previousFilter == null ? SERVERCALL_ISHANDLED : _previousFilter.HandleIncomingCall(callType, caller, tickCount, interfaceInfo);
        if (result != SERVERCALL_ISHANDLED)
            result = SERVERCALL_ISHANDLED;
        return result;
    }

    public int RetryRejectedCall(IntPtr callee, int tickCount, int rejectType)
    {
        if (_previousFilter != null)
            return _previousFilter.RetryRejectedCall(callee, tickCount, rejectType);
        // -1 tells COM not to retry, so without a previous filter a rejected outgoing call is
        // cancelled at once.
        return -1;
    }

    public int MessagePending(IntPtr callee, int tickCount, int pendingType)
    {
        if (_previousFilter != null)
            return _previousFilter.MessagePending(callee, tickCount, pendingType);
        // Without a previous filter, messages arriving during an outgoing call get default
        // processing.
        return PENDINGMSG_WAITDEFPROCESS;
    }
}
