/// <summary>
/// Moves a project's sources to where its build runs, for one build. Project subsystems hand one
/// out per project context; those whose sources stay where they are return one that does nothing.
/// </summary>
internal interface ComponentBase
{
    /// <summary>
    /// Returns false when the transfer failed. The out flag tells that the transfer already did
    /// the synchronization steps that a normal build would do.
    /// </summary>
    bool TransferSources(bool isFinalAttempt, out bool hasNotedAdditionalSyncSteps);

    /// <summary>
    /// Removes what the transfers left behind, as on a clean.
    /// </summary>
    void CleanUp();

    /// <summary>
    /// Rewrites a path, relative to sourceDir or absolute, that names a transferred file so that
    /// it points at the copy on the build side.
    /// </summary>
    void RemapRemotePath(string sourceDir, ref string path);
}
