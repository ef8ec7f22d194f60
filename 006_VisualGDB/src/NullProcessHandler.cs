using System;

/// <summary>
/// Process handler that never runs anything: starting always succeeds without cancellation, and
/// stop and variable expansion do nothing.
/// </summary>
class NullProcessHandler : ComponentBase, IDisposable
{
	public void Dispose()
	{
	}

	public bool TryStart(bool wait, out bool cancelled)
	{
		cancelled = false;
		return true;
	}

	public void Stop()
	{
	}

	public void ExpandVariable(string name, ref string value)
	{
	}
}
