using System;

internal class NoOpResource : ComponentBase, IDisposable
{
    /// <summary>
    /// Ignores isFinalAttempt; always succeeds and notes no extra sync steps.
    /// </summary>
    public bool TransferSources(bool isFinalAttempt, out bool hasNotedAdditionalSyncSteps) { hasNotedAdditionalSyncSteps = false; return true; }
    public void Dispose() { }
    public void CleanUp() { }
    /// <summary>
    /// Path keeps whatever value the caller passed.
    /// </summary>
    public void RemapRemotePath(string sourceDir, ref string path) { }
}
