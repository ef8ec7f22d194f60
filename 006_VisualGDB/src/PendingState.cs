using System.Runtime.InteropServices;

/// <summary>
/// What the native code index reports once its queued work has drained (WaitForPending): the
/// number of translation units still waiting, which is zero unless the wait was cut short.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct PendingState
{
	public int PendingUnits;
}
