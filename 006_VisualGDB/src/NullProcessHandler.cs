using System;

/// <summary>
/// Source transfer that never moves anything: transferring always succeeds with no extra sync
/// steps, and clean-up and path remapping do nothing.
/// </summary>
class NullProcessHandler : ComponentBase, IDisposable
{
	public void Dispose()
	{
	}

	public bool TransferSources(bool isFinalAttempt, out bool hasNotedAdditionalSyncSteps)
	{
		hasNotedAdditionalSyncSteps = false;
		return true;
	}

	public void CleanUp()
	{
	}

	public void RemapRemotePath(string sourceDir, ref string path)
	{
	}
}
