using System;
using System.Runtime.InteropServices;

/// <summary>
/// The COM message filter that decides how incoming and rejected calls to the UI thread are
/// handled (ole2.h IMessageFilter).
/// </summary>
[ComImport]
[Guid("00000016-0000-0000-C000-000000000046")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IMessageFilter
{
	[PreserveSig]
	int HandleIncomingCall(int callType, IntPtr caller, int tickCount, IntPtr interfaceInfo);

	[PreserveSig]
	int RetryRejectedCall(IntPtr callee, int tickCount, int rejectType);

	[PreserveSig]
	int MessagePending(IntPtr callee, int tickCount, int pendingType);
}
