/*
 * Starts an attach session by asking the subclass for attach launch options and handing a
 * LaunchedSession built from them to the completion callback.
 */
using System;

internal abstract class AttachSessionBase : DebugSessionBase, ITestSession
{
	protected AttachSessionBase(ComEnumeratorBase enumerator) : base(enumerator)
	{
	}

	public void StartSession(ICompletionCallback callback)
	{
		AttachLaunchOptions options = CreateLaunchOptions() ?? throw new Exception("AttachableGDBProcess did not produce GDB session start options");
		callback.Invoke(new LaunchedSession(options, LaunchOptionsHelper.GetSettings(options)), null);
	}
}
