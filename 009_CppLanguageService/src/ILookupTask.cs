using System;

/// <summary>
/// A background lookup of the translation unit of a file (LookupWorker) as its owner holds it:
/// something to stop and to release once the result is taken or no longer wanted.
/// </summary>
public interface ILookupTask : IDisposable
{
	/// <summary>Asks the lookup to stop and waits up to timeoutMs for it to end.</summary>
	void Abort(int timeoutMs);
}
